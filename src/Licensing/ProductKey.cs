using System.Collections;

namespace Dratara.Licensing
{
    /// <summary>
    /// Odczyt parametrów licencji z klucza produktu
    /// </summary>
    /// <remarks>
    /// Klucz produktu ma 10 znaków (po 5 bitów): bity 0-2 to wersja algorytmu,
    /// bity 3-7 to CRC całego klucza, pozostałe bity to parametry licencji i wypełnienie
    /// </remarks>
    public static class ProductKey
    {
        static byte PK_PRODUCT_POS = 8;             //Identyfikator produktu - pozycja
        static byte PK_PRODUCT_VERSION_POS = 16;    //Wersja produktu - pozycja
        static byte PK_MAX_USERS_POS = 24;          //Maksymalna liczba użytkowników - pozycja
        static byte PK_MAX_WORKSTATIONS_POS = 32;   //Maksymalna liczba stacji roboczych - pozycja
        static byte PK_VALUE_LENGTH = 8;            //Długość każdego parametru w bitach

        /// <summary>
        /// Identyfikator produktu
        /// </summary>
        public static byte GetProduct(string productKey)
        {
            return GetValue(productKey, PK_PRODUCT_POS);
        }

        /// <summary>
        /// Wersja produktu
        /// </summary>
        public static byte GetProductVersion(string productKey)
        {
            return GetValue(productKey, PK_PRODUCT_VERSION_POS);
        }

        /// <summary>
        /// Maksymalna liczba użytkowników
        /// </summary>
        public static byte GetMaxUsers(string productKey)
        {
            return GetValue(productKey, PK_MAX_USERS_POS);
        }

        /// <summary>
        /// Maksymalna liczba stacji roboczych
        /// </summary>
        public static byte GetMaxWorkstations(string productKey)
        {
            return GetValue(productKey, PK_MAX_WORKSTATIONS_POS);
        }

        /// <summary>
        /// Odczyt parametru z klucza produktu
        /// </summary>
        private static byte GetValue(string productKey, byte startIdx)
        {
            BitArray bitArray = BitArrayTools.ConvertAsciiToBitsArray(productKey);
            return (byte)BitArrayTools.GetValueFromArray(bitArray, startIdx, PK_VALUE_LENGTH);
        }
    }
}
