// Zastępstwo (stand-in) biblioteki System.Management dla maszyn bez usługi WMI (Linux, Mono).
// Nie jest to WMI: na każde zapytanie "SELECT <właściwość> FROM <klasa>" odpowiada jednym obiektem,
// którego pytana właściwość to identyfikator tego komputera odczytany z /etc/machine-id.
// Zawiera tylko składowe wywoływane przez Dratara.Licensing.WMITools.
using System.Collections;
using System.IO;

namespace System.Management
{
    /// <summary>
    /// Wykonanie zapytania WMI
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        private const string MACHINE_ID_FILE = "/etc/machine-id";

        private string _queryString;

        public ManagementObjectSearcher(string queryString)
        {
            _queryString = queryString;
        }

        /// <summary>
        /// Wynik zapytania: jeden obiekt z identyfikatorem komputera
        /// </summary>
        public ManagementObjectCollection Get()
        {
            string propertyName = _queryString.Split(' ')[1];
            string machineId = File.ReadAllText(MACHINE_ID_FILE).Trim();
            return new ManagementObjectCollection(new ManagementBaseObject(propertyName, machineId));
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Kolekcja obiektów wyniku zapytania
    /// </summary>
    public class ManagementObjectCollection : IEnumerable
    {
        private ManagementBaseObject[] _objects;

        internal ManagementObjectCollection(params ManagementBaseObject[] objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }
    }

    /// <summary>
    /// Obiekt wyniku zapytania z jedną właściwością
    /// </summary>
    public class ManagementBaseObject
    {
        private string _propertyName;
        private object _value;

        internal ManagementBaseObject(string propertyName, object value)
        {
            _propertyName = propertyName;
            _value = value;
        }

        public object this[string propertyName]
        {
            get { return propertyName == _propertyName ? _value : null; }
        }
    }
}
