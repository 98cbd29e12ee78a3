/*
 * Packs license key data into a BitArray where every five bits encode one character of a
 * 32-character alphabet, and converts between that bit form and text. Values are written and read
 * least significant bit first, starting at a given bit index, so several fields can sit side by
 * side in one array. A checksum is built by summing the array's bytes modulo 32 while its own
 * five-bit field is zeroed, and the result is written back into that field. Validation repeats the
 * sum on a copy with the field cleared. New arrays are either all zero or filled with random bits
 * from a cryptographic generator.
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using System.Text;

namespace Dratara.Licensing
{
    /// <summary>
    /// BitArray z metodami rozszerzającymi
    /// </summary>
    internal static class BitArrayTools
    {
        /// <summary>
        /// Metoda tworzy klucz licencji i wypełnia go wartościami
        /// </summary>
        /// <param name="keyAlphanumericLength"></param>
        /// <param name="initializeRandomValues">
        /// True - wypełnij losowymi wartościami
        /// False - wypełnij wartościami zerowymi      
        /// </param>
        /// <returns></returns>
        internal static BitArray CreateBitArray(int keyAlphanumericLength, bool initializeRandomValues)
        {
            // The length is five bits per character, so a 25-character key gives 125 bits. A new
            // BitArray starts with every bit false, so without the random flag the key is all
            // zeros.
            BitArray bitArray = new BitArray(BITS_PER_CHAR * keyAlphanumericLength);
            if (initializeRandomValues)
            {
                FillRandomValues(bitArray);
            }
            return bitArray;
        }

        /// <summary>
        /// Metoda umożliwia obliczenie CRC tablicowej
        /// </summary>
        internal static byte CalcCRC(BitArray bitArray, int crcMod)
        {
            // Rounds the bit count up to whole bytes, so 125 bits need 16 bytes. BitArray.CopyTo
            // puts bit 0 into the lowest bit of the first byte. The unused high bits of the last
            // byte stay zero and add nothing to the sum.
            int length = (int)Math.Ceiling((double)bitArray.Length / 8);
            //Rzutowanie bitArray na byte[]
            byte[] allBytes = new byte[length];
            Array.Clear(allBytes, 0, length);
            bitArray.CopyTo(allBytes, 0);

            // Plain byte sum kept in an int and then reduced, so with crcMod 32 the result fits
            // the five-bit field. For example, bytes summing to 1000 give 1000 % 32 = 8.
            int crc = 0;
            foreach (byte bt in allBytes)
            {
                crc += bt;
            }
            return (byte)(crc % crcMod);
        }

        /// <summary>
        /// Metoda wylicza i wstawia CRC do BitArray
        /// </summary>
        internal static void CalcAndSetCRC(BitArray bitArray, int crcStartIdx)
        {
            //Czyszczenie CRC
            BitArrayTools.SetValueToArray(0, CRC_LENGTH, bitArray, crcStartIdx);
            //Liczenie CRC
            byte crcValue = BitArrayTools.CalcCRC(bitArray, CRC_MOD);
            //Wstawianie CRC
            BitArrayTools.SetValueToArray(crcValue, CRC_LENGTH, bitArray, crcStartIdx);
        }

        /// <summary>
        /// Metoda umożliwia odczyt CRC z BitArray
        /// </summary>
        internal static int GetCRC(BitArray bitArray, int crcStartIdx, byte crcLength)
        {
            return BitArrayTools.GetValueFromArray(bitArray, crcStartIdx, crcLength);
        }

        /// <summary>
        /// Metoda sprawdza czy w BitArray jest prawidłowa suma crc
        /// </summary>
        internal static bool ValidateCRC(BitArray bitArray, int crcStartIdx)
        {
            // Reads the stored checksum before any bits are changed. The clone below is cleared
            // instead, so the caller's array is left untouched.
            int definedCRC = GetCRC(bitArray, crcStartIdx, CRC_LENGTH); //CRC wstawione do kodu

            //Kopiowanie bitArray
            BitArray bitArray2 = (BitArray)bitArray.Clone();

            //Czyszczenie CRC wstawionego do kodu
            BitArrayTools.SetValueToArray(0, CRC_LENGTH, bitArray2, crcStartIdx);

            //Wlicz CRC ponownie
            int calculatedCRC = CalcCRC(bitArray2, CRC_MOD);
            // Both sides match only because CalcAndSetCRC also summed the bytes with the checksum
            // field zeroed. Without clearing it here, the stored checksum bits would feed into the
            // sum.
            return definedCRC == calculatedCRC;
        }

        /// <summary>
        /// Ustawienie wartości w tablicy BitArray
        /// </summary>
        /// <param name="value">Wartość, którą ustawiamy</param>
        /// <param name="valueLeastBitsCount">Ile bitów najmłodszych będzie pobranych z wartości</param>
        /// <param name="bitArray">Tablica do ustawienia wartości</param>
        /// <param name="bitArrayStartIdx">Miejsce od którego ustawiana jest wartość w tablicy</param>
        internal static void SetValueToArray(int value, byte valueLeastBitsCount, BitArray bitArray, int bitArrayStartIdx)
        {
            // Only the low valueLeastBitsCount bits are written, and bit i of value goes to index
            // start+i. For example, value 37 (100101) with 5 bits stores 1,0,1,0,0, which is 5;
            // the higher bits are dropped. An index past the array end throws.
            for (int i = 0; i < valueLeastBitsCount; i++)
            {
                uint bit = (uint)(1 << i);
                bitArray[bitArrayStartIdx++] = (value & bit) == bit;
            }
        }

        /// <summary>
        /// Pobranie wartości z tablicy BitArray
        /// </summary>
        /// <param name="bitArray">Tablica źródłowa</param>
        /// <param name="startIdx">Pozycja startowa odczytu w tablicy bitowej</param>
        /// <param name="leastBitsCount">Liczba bitów, która będzie odczytywana</param>
        /// <returns>Wartość</returns>
        internal static int GetValueFromArray(BitArray bitArray, int startIdx, byte leastBitsCount)
        {
            // Inverse of SetValueToArray: index start+i becomes bit i of the result. Reading back
            // the five bits written from 37 therefore yields 5.
            int value = 0;
            for (int i = 0; i < leastBitsCount; i++)
            {
                if (bitArray[startIdx++]) { value |= (1 << i); }
            }
            return value;
        }
        /// <summary>
        /// Konwersja zawartości statycznej tablicy BitArray w ciąg znaków alfanumerycznych
        /// </summary>
        internal static string ConvertBitArrayToAscii(BitArray bitArray)
        {
            // One character per five consecutive bits, low bit first. Each 5-bit value from 0 to
            // 31 indexes the alphabet directly.
            int byteCount = (int)Math.Ceiling((double)bitArray.Length / BITS_PER_CHAR);
            string result = string.Empty;
            for (int i = 0; i < byteCount; i++)
            {
                byte value = 0;
                int idx = i * BITS_PER_CHAR;
                for (byte j = 0; j < BITS_PER_CHAR; j++)
                {
                    if (bitArray[idx + j]) { value |= (byte)(1 << j); }
                }
                result += KEY_ALPHABET[value];
            }
            return result;
        }

        /// <summary>
        /// Konwersja ze znaków alfanumerycznych na zawartość tablicy BitArray
        /// </summary>
        internal static BitArray ConvertAsciiToBitsArray(string key)
        {
            return BitArrayTools.ConvertAsciiToBitsArray(key, 0);
        }

        /// <summary>
        /// Konwersja ze znaków alfanumerycznych na zawartość tablicy BitArray
        /// </summary>
        /// <param name="valueForUnknownChar">Wartość dla nieznanego znaku</param>
        internal static BitArray ConvertAsciiToBitsArray(string key, byte valueForUnknownChar)
        {
            int keyLength = key.Length * BITS_PER_CHAR;
            BitArray bitArray = new BitArray(keyLength);
            int idx = 0;
            for (int i = 0; i < key.Length; i++)
            {
                // The lookup is an ordinal, case-sensitive character search. A character outside
                // the alphabet takes valueForUnknownChar, which the one-argument overload sets to
                // 0, so a malformed key still decodes to the full bit length instead of failing.
                int lIdx = KEY_ALPHABET.IndexOf(key[i]);
                if (lIdx == -1) { lIdx = valueForUnknownChar; }
                for (byte j = 0; j < BITS_PER_CHAR; j++)
                {
                    byte testMask = (byte)(1 << j);
                    bitArray[idx++] = ((lIdx & testMask) == testMask);
                }
            }
            return bitArray;
        }

        /// <summary>
        /// Wypełnienie BitArray losowymi wartościami
        /// </summary>
        private static void FillRandomValues(BitArray bitArray)
        {
            // Draws one random byte per bit and keeps only each byte's lowest bit.
            byte[] randomBytes = new byte[bitArray.Length];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(randomBytes);
            }
            for (int i = 0; i < bitArray.Length; i++)
            {
                bool val = (randomBytes[i] & 1) == 0 ? false : true;
                bitArray.Set(i, val);
            }
        }

        //Stałe globalne dla kluczy licencji
        static string KEY_ALPHABET = "V72DM3FKZB9CXAWEGLQ4HT6NP1R8YU5J";
        /// <summary>
        /// Five bits give exactly 32 values, one for each of the 32 alphabet characters. CRC_MOD of
        /// 32 likewise keeps every checksum within the five bits of CRC_LENGTH.
        /// </summary>
        static byte BITS_PER_CHAR = 5;      //liczba bitów, które kodują 1 znak z tablicy KEY_ALPHABET
        static byte CRC_MOD = 32;     //Używane do obliczania CRC
        static byte CRC_LENGTH = 5;      //Długość CRC
    }
}
