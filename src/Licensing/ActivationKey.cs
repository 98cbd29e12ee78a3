using System.Collections;

namespace Dratara.Licensing
{
    /// <summary>
    /// Weryfikacja klucza aktywacyjnego licencji
    /// </summary>
    /// <remarks>
    /// Klucz aktywacyjny powstaje z klucza BIOS komputera i klucza produktu,
    /// więc pasuje tylko do jednego produktu na jednym komputerze
    /// </remarks>
    public static class ActivationKey
    {
        // Wersja algorytmu
        static byte AK1 = 0;        //Pozycja wersji algorytmu
        static byte AK2 = 3;        //Długość wersji algorytmu w bitach

        // CRC całego klucza
        static byte AK3 = 3;        //Pozycja CRC całego klucza

        // Inne parametry
        static byte AK_START_1 = 8;         //Początek bitów klucza BIOS XOR klucz produktu
        static byte AK_END_1 = 50;          //Koniec (bez tego bitu) bitów klucza BIOS XOR klucz produktu
        static int KEY_ALPHANUMERIC_LENGTH_1 = 10;      //Długość alfanumeryczna klucza BIOS

        /// <summary>
        /// Weryfikacja klucza aktywacyjnego
        /// </summary>
        /// <param name="activationKey">Klucz aktywacyjny</param>
        /// <param name="productKey">Klucz produktu</param>
        /// <returns>True - klucz został wydany dla tego produktu na tym komputerze</returns>
        public static bool ValidateKey(string activationKey, string productKey)
        {
            try
            {
                //Walidacja CRC
                BitArray activationBits = BitArrayTools.ConvertAsciiToBitsArray(activationKey);
                if (!BitArrayTools.ValidateCRC(activationBits, AK3))
                {
                    return false;
                }

                byte algorithmVersion = (byte)BitArrayTools.GetValueFromArray(activationBits, AK1, AK2);
                switch (algorithmVersion)
                {
                    case 1:
                        {
                            //Odtworzenie klucza BIOS
                            BitArray productBits = BitArrayTools.ConvertAsciiToBitsArray(productKey);
                            BitArray biosBits = BitArrayTools.CreateBitArray(KEY_ALPHANUMERIC_LENGTH_1, false);
                            BitArrayTools.SetValueToArray(algorithmVersion, AK2, biosBits, AK1);
                            for (int i = AK_START_1; i < AK_END_1; i++)
                            {
                                biosBits[i] = activationBits[i] ^ productBits[i];
                            }
                            BitArrayTools.CalcAndSetCRC(biosBits, AK3);

                            //Porównanie z kluczem BIOS tego komputera
                            return BiosSerialNumber.ValidateKey(BitArrayTools.ConvertBitArrayToAscii(biosBits));
                        }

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
