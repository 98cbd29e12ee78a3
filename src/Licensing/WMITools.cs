using System.Management;

namespace Dratara.Licensing
{
    /// <summary>
    /// Odczyt danych komputera z WMI
    /// </summary>
    internal static class WMITools
    {
        /// <summary>
        /// Numer seryjny BIOSu
        /// </summary>
        internal static string GetBIOSSerialNumber()
        {
            return GetWMIValue("Win32_BIOS", "SerialNumber");
        }

        /// <summary>
        /// Identyfikator procesora
        /// </summary>
        internal static string GetProcessorID()
        {
            return GetWMIValue("Win32_Processor", "ProcessorId");
        }

        /// <summary>
        /// Adres MAC karty sieciowej
        /// </summary>
        internal static string GetMACAddress()
        {
            return GetWMIValue("Win32_NetworkAdapterConfiguration", "MACAddress");
        }

        /// <summary>
        /// Numer seryjny systemu operacyjnego
        /// </summary>
        internal static string GetOSSerialNumber()
        {
            return GetWMIValue("Win32_OperatingSystem", "SerialNumber");
        }

        /// <summary>
        /// Numer seryjny woluminu dysku logicznego
        /// </summary>
        internal static string GetLogicalDisk()
        {
            return GetWMIValue("Win32_LogicalDisk", "VolumeSerialNumber");
        }

        /// <summary>
        /// Zapytanie WMI o właściwość klasy
        /// </summary>
        /// <returns>Pierwsza niepusta wartość właściwości lub pusty ciąg, gdy WMI jej nie zna</returns>
        private static string GetWMIValue(string wmiClass, string propertyName)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                "SELECT " + propertyName + " FROM " + wmiClass))
            {
                foreach (ManagementBaseObject mo in searcher.Get())
                {
                    object value = mo[propertyName];
                    if (value != null)
                    {
                        return value.ToString();
                    }
                }
            }
            return string.Empty;
        }
    }
}
