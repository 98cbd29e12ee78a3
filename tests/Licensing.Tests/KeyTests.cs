/*
 * xUnit tests for BiosSerialNumber, ProductKey and ActivationKey. BuildProductKey assembles a
 * product key bit by bit, following the layout ProductKey reads, and the server tests reuse it to
 * create license data.
 */
using System;
using System.Collections;
using Xunit;

namespace Dratara.Licensing.Tests
{
    public class KeyTests
    {
        [Fact]
        public void BiosKeyIsValidOnlyUnchangedAndForKnownVersion()
        {
            string key = BiosSerialNumber.GenerateKey(1);

            Assert.Equal(10, key.Length);
            Assert.True(BiosSerialNumber.ValidateKey(key));
            // The character at index 5 is swapped between 'V' and '7', so the key differs from the
            // valid one in exactly one character.
            string changed = key.Substring(0, 5) + (key[5] == 'V' ? '7' : 'V') + key.Substring(6);
            Assert.False(BiosSerialNumber.ValidateKey(changed));
            // Only algorithm version 1 can be generated.
            Assert.Throws<ArgumentOutOfRangeException>(() => BiosSerialNumber.GenerateKey(2));
        }

        /// <summary>
        /// Klucz produktu złożony według jego układu bitów
        /// </summary>
        internal static string BuildProductKey(byte product, byte productVersion, byte maxUsers, byte maxWorkstations)
        {
            BitArray bits = BitArrayTools.CreateBitArray(10, true);
            // Algorithm version 1 goes into bits 0–2, the version ActivationKey accepts.
            BitArrayTools.SetValueToArray(1, 3, bits, 0);
            // The field positions 8, 16, 24 and 32, each 8 bits wide, match the PK_ constants in
            // ProductKey.
            BitArrayTools.SetValueToArray(product, 8, bits, 8);
            BitArrayTools.SetValueToArray(productVersion, 8, bits, 16);
            BitArrayTools.SetValueToArray(maxUsers, 8, bits, 24);
            BitArrayTools.SetValueToArray(maxWorkstations, 8, bits, 32);
            // The CRC at bit 3 is computed last, after all fields are set, because it covers the
            // whole key.
            BitArrayTools.CalcAndSetCRC(bits, 3);
            return BitArrayTools.ConvertBitArrayToAscii(bits);
        }

        [Fact]
        public void ProductKeyFieldsAreReadFromTheirPositions()
        {
            // 250 checks that a field close to the full 8-bit range comes back unchanged.
            string productKey = BuildProductKey(17, 2, 250, 5);

            Assert.Equal(17, ProductKey.GetProduct(productKey));
            Assert.Equal(2, ProductKey.GetProductVersion(productKey));
            Assert.Equal(250, ProductKey.GetMaxUsers(productKey));
            Assert.Equal(5, ProductKey.GetMaxWorkstations(productKey));
        }

        [Fact]
        public void ActivationKeyFromAnotherComputerIsRefused()
        {
            string productKey = "V72DM3FKZB";

            Assert.False(ActivationKey.ValidateKey("9CXAWEGLQ4", productKey));
            // An empty activation key yields false rather than an exception, because ValidateKey
            // turns every failure into false.
            Assert.False(ActivationKey.ValidateKey(string.Empty, productKey));
        }
    }
}
