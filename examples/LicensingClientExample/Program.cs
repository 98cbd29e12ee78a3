/*
 * Command-line demo of the licensing client. It takes five arguments and broadcasts on the given
 * UDP port to find licensing servers, then takes the first reply, which is in "host:port" form.
 * Against that server it registers the workstation and checks the product key through
 * LicensingWorkstation. A separate Program instance acts as the ILicensingResponseHandler, so
 * every server answer is printed by one of the callback methods below.
 */
using System;
using System.Net;
using Dratara.LicensingServer;

namespace Dratara.LicensingClientExample
{
    /// <summary>
    /// Przykład licencjonowanego programu: szuka serwerów licencji, rejestruje stację roboczą
    /// i sprawdza licencję, wypisując każdą odpowiedź serwera
    /// </summary>
    class Program : ILicensingResponseHandler
    {
        static int Main(string[] args)
        {
            // All five arguments are positional: the UDP port, product, product version,
            // workstation ID and product key, in that order.
            if (args.Length != 5)
            {
                Console.WriteLine("Użycie: LicensingClientExample.exe <port UDP> <produkt> <wersja produktu> <ID stacji> <klucz produktu>");
                return 1;
            }

            //Szukanie serwerów licencji
            string[] servers = new LicensingBroadcastClient(int.Parse(args[0])).SendBroadcast();
            // A null result means no server answered the broadcast. The tests expect exactly this
            // when nothing listens on the UDP port.
            if (servers == null)
            {
                Console.WriteLine("Żaden serwer licencji nie odpowiedział");
                return 1;
            }
            Console.WriteLine("Serwery licencji: " + string.Join(", ", servers));

            //Operacje licencjonowania na pierwszym serwerze
            string[] server = servers[0].Split(':');
            IPEndPoint serverEndPoint = new IPEndPoint(IPAddress.Parse(server[0]), int.Parse(server[1]));
            // Callbacks go to this new instance rather than to Main, because Main is static.
            LicensingWorkstation workstation = new LicensingWorkstation(new Program());

            // The product and version are parsed as byte, so they must be between 0 and 255. The
            // version sent is this example assembly's own version.
            bool added = workstation.AddWorkstationToServer(serverEndPoint, byte.Parse(args[1]), byte.Parse(args[2]),
                args[3], typeof(Program).Assembly.GetName().Version);
            Console.WriteLine("AddWorkstationToServer: " + added);

            // The product key is args[4] and the workstation ID is args[3], the same ID that was
            // just registered.
            bool checkedLicense = workstation.CheckLicense(serverEndPoint, args[4], args[3]);
            Console.WriteLine("CheckLicense: " + checkedLicense);
            // The exit code is 0 whatever the two results were. Only a wrong argument count or no
            // server gives 1.
            return 0;
        }

        /// <summary>
        /// Each handler method only prints its name and arguments, so the console shows which
        /// answer the server gave.
        /// </summary>
        public void LicenseOKWorkstationAdded(string productKey, string activationKey, byte maxUsers,
            byte maxWorkstations, string licenseOwnerInfo)
        {
            Console.WriteLine("LicenseOKWorkstationAdded({0}, {1}, {2}, {3}, {4})",
                productKey, activationKey, maxUsers, maxWorkstations, licenseOwnerInfo);
        }

        public void LicenseOK(string productKey, string activationKey, byte maxUsers, byte maxWorkstations,
            string licenseOwnerInfo)
        {
            Console.WriteLine("LicenseOK({0}, {1}, {2}, {3}, {4})",
                productKey, activationKey, maxUsers, maxWorkstations, licenseOwnerInfo);
        }

        public void MaxWorkstations(string productKey, byte maxWorkstations, string licenseOwnerInfo)
        {
            Console.WriteLine("MaxWorkstations({0}, {1}, {2})", productKey, maxWorkstations, licenseOwnerInfo);
        }

        public void LicenseNotFound()
        {
            Console.WriteLine("LicenseNotFound()");
        }

        public void LicenseOKUnknownWorkstation()
        {
            Console.WriteLine("LicenseOKUnknownWorkstation()");
        }

        public void OperationUnsuccessfully()
        {
            Console.WriteLine("OperationUnsuccessfully()");
        }
    }
}
