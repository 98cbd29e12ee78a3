using System.Collections;

namespace Dratara.Licensing
{
    /// <summary>
    /// Generator klucza licencji na podstawie danych systemu operacyjnego i BIOSu
    /// </summary>

    internal class BiosSerialNumber
    {
        // Wersja algorytmu
        static byte BSN1 = 0;       //Pozycja wersji algorytmu
        /// <summary>
        /// Three bits hold versions 0 to 7, but GenerateKey accepts only 1. The whole-key CRC
        /// starts at bit 3 and takes BitArrayTools' 5-bit CRC length, so the version and the CRC
        /// fill bits 0 to 7 before BIOS_START_1.
        /// </summary>
        static byte BSN2 = 3;       //Długość wersji algorytmu w bitach

        // CRC całego klucza
        static byte BSN3 = 3;       //Pozycja CRC całego klucza

        // Inne parametry
        static byte BIOS_START_1 = 8;      //Miejsce na klucz (parametry ogólne)
        /// <summary>
        /// A 10-character key has 50 bits. Seven serial characters at 5 bits each fill bits 8 to
        /// 42, and the 7-bit serial CRC fills bits 43 to 49, ending on the last bit. Any size
        /// change must keep the total at 5 * KEY_ALPHANUMERIC_LENGTH_1.
        /// </summary>
        static byte BIOS_CRC_POS_1 = 43;      //CRC - pozycja     długość w bitach: 7
        static byte BIOS_CRC_LENGTH_1 = 7;       //CRC - wartość     długość w bitach: 7
        /// <summary>
        /// CalcCRC results are taken modulo 128, so they range from 0 to 127 and fit the 7 bits of
        /// BIOS_CRC_LENGTH_1.
        /// </summary>
        static byte BIOS_CRC_MOD_1 = 128;      //CRC         długość w bitach: 7
        static int KEY_ALPHANUMERIC_LENGTH_1 = 10;      //Długość alfanumeryczna - liczba wziętych znaków z klucza

        /// <summary>
        /// Metoda genaruje klucz licencji na podstawie danych z systemu operacyjnego i BIOSu komputera
        /// </summary>
        /// <param name="keyVersion">Wersja algorytmu generowania klucza</param>
        /// <returns>Wygenerowany klucz licencji</returns>
        internal static string GenerateKey(byte keyVersion)
        {
            //Tworzenie klucza w BitArray
            BitArray bitArray = BitArrayTools.CreateBitArray(KEY_ALPHANUMERIC_LENGTH_1, false);

            //Wstaw wersję algorytmu
            BitArrayTools.SetValueToArray(keyVersion, BSN2, bitArray, BSN1);

            switch (keyVersion)
            {
                // Writing the version before this switch does no harm for unsupported values,
                // because they throw in the default branch.
                case 1:
                    {
                        //Pobieranie danych do klucza z WMI
                        string serial = WMITools.GetBIOSSerialNumber();
                        // Each source is tried in turn until one yields at least five characters.
                        // If none does, the Substring call below throws, and ValidateKey turns
                        // that into false.
                        if (string.IsNullOrEmpty(serial) || serial.Length < 5) serial = WMITools.GetProcessorID();
                        if (string.IsNullOrEmpty(serial) || serial.Length < 5) serial = WMITools.GetMACAddress();
                        if (string.IsNullOrEmpty(serial) || serial.Length < 5) serial = WMITools.GetOSSerialNumber();
                        if (string.IsNullOrEmpty(serial) || serial.Length < 5) serial = WMITools.GetLogicalDisk();
                        // Keeps the first five and the last two characters, always 7 in total,
                        // e.g. "ABCDEFGH" gives "ABCDEGH". With exactly five characters, the last
                        // two repeat the fourth and fifth.
                        serial = serial.Substring(0, 5) + serial.Substring(serial.Length - 2);

                        //Dekodowanie danych z BIOSu do klucza
                        BitArray binaryData = BitArrayTools.ConvertAsciiToBitsArray(serial, 12);
                        // Characters outside the key alphabet were encoded as 12, so different
                        // serials can give the same bits. The 35 bits are copied starting at bit
                        // 8.
                        int k = BIOS_START_1;
                        foreach (bool b in binaryData)
                        {
                            bitArray[k++] = b;
                        }

                        //Liczenie CRC
                        int crcValue = BitArrayTools.CalcCRC(binaryData, BIOS_CRC_MOD_1);
                        // The serial CRC covers only the 35 serial bits. The whole-key CRC after
                        // it must stay the last write, because it sums every other field.
                        BitArrayTools.SetValueToArray(crcValue, BIOS_CRC_LENGTH_1, bitArray, BIOS_CRC_POS_1);

                        //Liczenie i wstawienie CRC całego klucza
                        BitArrayTools.CalcAndSetCRC(bitArray, BSN3);
                    }
                    break;

                default:
                    throw new System.ArgumentOutOfRangeException("keyVersion", "Value not supported");
            }

            return BitArrayTools.ConvertBitArrayToAscii(bitArray);
        }

        /// <summary>
        /// Weryfikacja klucza BIOS
        /// </summary>
        /// <param name="biosKey">Klucz BIOS</param>
        /// <returns>True - klucz jest prawdziwy</returns>
        internal static bool ValidateKey(string biosKey)
        {
            // Any exception yields false instead of propagating, such as a null key or one too
            // short to hold the version bits.
            try
            {
                //Walidacja CRC
                BitArray bitArray = BitArrayTools.ConvertAsciiToBitsArray(biosKey);
                // The cheap whole-key check runs first, so keys that fail it are rejected without
                // querying WMI. Unknown characters decode as 0 here.
                if (!BitArrayTools.ValidateCRC(bitArray, BSN3))
                {
                    return false;
                }

                //Wykonanie klucza ponownie
                byte algorithmVersion = (byte)BitArrayTools.GetValueFromArray(bitArray, BSN1, BSN2);
                switch (algorithmVersion)
                {
                    case 1:
                        // The key is regenerated from this computer's hardware data and compared
                        // as a string. It therefore matches only where the same serial characters
                        // are obtained.
                        string regenkey = GenerateKey(algorithmVersion);
                        return regenkey == biosKey;

                    default:
                        return false;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
