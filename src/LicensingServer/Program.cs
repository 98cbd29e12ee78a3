using System.ServiceProcess;

namespace Dratara.LicensingServer
{
    static class Program
    {
        /// <summary>
        /// Uruchomienie usługi serwera licencji
        /// </summary>
        static void Main()
        {
            ServiceBase.Run(new LicensingService());
        }
    }
}
