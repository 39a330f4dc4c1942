/*
 * Tests the activation crypto helpers with byte packages built by hand. The signed-package tests
 * reject packages whose size or header is wrong, and they check that a well-formed package still
 * needs a real signature. The license tests reject input that is too short or does not decrypt.
 * Other tests cover hex formatting, byte comparison, and the integrity trailer that
 * AssemblyIntegrity appends to an assembly file, strips from it and verifies. File work happens
 * under the Root folder from TestSetup.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using App.Activation;
using Xunit;

namespace ASPSessions.Tests
{
    public class CryptoHelperTests : TestSetup
    {
        // [0x02][payload length, 3 bytes little-endian][64-byte signature][payload]
        private static byte[] Package(int payloadLength, int declaredLength, byte format)
        {
            // The 68 extra bytes are 1 format byte, 3 length bytes and 64 signature bytes. The
            // signature and payload stay zero. For example, a declared length of 300 is written as
            // 0x2C, 0x01, 0x00.
            byte[] package = new byte[68 + payloadLength];
            package[0] = format;
            package[1] = (byte)(declaredLength & 0xFF);
            package[2] = (byte)((declaredLength >> 8) & 0xFF);
            package[3] = (byte)(declaredLength >> 16);
            return package;
        }

        /// <summary>
        /// Each row breaks one thing. A 67-byte array is one byte short of the bare header. A
        /// declared length is one too many or one too few. The format byte is 3. In the last row,
        /// 300 and 44 share the low byte 0x2C, so only the second length byte differs, which shows
        /// that all the length bytes are compared.
        /// </summary>
        [Theory]
        [InlineData(-1, 0, 2)]
        [InlineData(10, 11, 2)]
        [InlineData(10, 9, 2)]
        [InlineData(10, 10, 3)]
        [InlineData(300, 300 - 256, 2)]
        public void UnwrapSignedPackage_refuses_a_package_whose_size_or_header_does_not_fit(int payloadLength, int declaredLength, int format)
        {
            // A payloadLength of -1 marks the case with no room for a header at all.
            byte[] package = payloadLength < 0 ? new byte[67] : Package(payloadLength, declaredLength, (byte)format);

            Assert.Throws<InvalidDataException>(() => CryptoHelper.UnwrapSignedPackage(package));
        }

        [Fact]
        public void UnwrapSignedPackage_lets_no_well_formed_package_through_without_the_vendors_signature()
        {
            // Windows refuses the signature (CryptographicException); Mono has no ECDsa and throws too.
            Assert.ThrowsAny<Exception>(() => CryptoHelper.UnwrapSignedPackage(Package(10, 10, 2)));
        }

        [Theory]
        [InlineData(0)]
        [InlineData(16)]
        [InlineData(40)]
        [InlineData(64)]
        public void DecryptLicense_throws_on_input_that_is_too_short_or_does_not_decrypt(int length)
        {
            // The bytes follow the pattern i*7 rather than staying zero, so the outcome depends on
            // length and content rather than on a blank buffer.
            byte[] data = new byte[length];
            for (int i = 0; i < length; i++)
                data[i] = (byte)(i * 7);

            Assert.Throws<CryptographicException>(() => CryptoHelper.DecryptLicense(data));
            // LoadLicense must refuse the same bytes with the same exception type as
            // DecryptLicense.
            Assert.Throws<CryptographicException>(() => CryptoHelper.LoadLicense(data));
        }

        [Fact]
        public void ToHexString_and_FixedTimeEquals()
        {
            // Output is upper-case, two digits per byte, and keeps leading zeros.
            Assert.Equal("00ABFF10", CryptoHelper.ToHexString(new byte[] { 0x00, 0xAB, 0xFF, 0x10 }));
            Assert.True(CryptoHelper.FixedTimeEquals(new byte[] { 1, 2, 3 }, new byte[] { 1, 2, 3 }));
            Assert.False(CryptoHelper.FixedTimeEquals(new byte[] { 1, 2, 3 }, new byte[] { 1, 2, 4 }));
            // Arrays of different lengths, or a null array, never compare equal.
            Assert.False(CryptoHelper.FixedTimeEquals(new byte[] { 1, 2, 3 }, new byte[] { 1, 2 }));
            Assert.False(CryptoHelper.FixedTimeEquals(null, new byte[0]));
        }

        [Fact]
        public void Integrity_trailer_is_written_replaced_and_stripped_and_a_bad_one_fails_the_check()
        {
            string path = Path.Combine(Root, "integrity.dll");
            byte[] content = Encoding.ASCII.GetBytes("assembly content");
            File.WriteAllBytes(path, content);

            // The second write must replace the first trailer, not add to it. The file length
            // proves this: the content plus the 70-byte trailer plus 12 bytes of framing, with
            // nothing left of the 100-byte one.
            AssemblyIntegrity.WriteWithTrailer(path, new byte[100]);
            AssemblyIntegrity.WriteWithTrailer(path, new byte[70]);

            byte[] written = File.ReadAllBytes(path);
            Assert.Equal(content.Length + 70 + 4 + 8, written.Length);
            Assert.Equal(content, AssemblyIntegrity.StripTrailer(written));
            // StripTrailer returns input that has no trailer unchanged.
            Assert.Equal(content, AssemblyIntegrity.StripTrailer(content));
            // The trailer is no signed package, so the check stops before the hash.
            Assert.Throws<InvalidDataException>(() => AssemblyIntegrity.VerifyAssembly(path));
            // Without a trailer the signature comes from "<path>.integrity", which is missing.
            File.WriteAllBytes(path, content);
            Assert.Throws<FileNotFoundException>(() => AssemblyIntegrity.VerifyAssembly(path));
        }
    }
}
