using System;
using System.IO;
using System.Security.Cryptography;
using Norsarel.Licensing;

namespace App.Activation
{
    /// <summary>
    /// Reads, decrypts and unwraps what the vendor signs: license files, leases, revocation lists
    /// and integrity trailers.
    /// </summary>
    internal static class CryptoHelper
    {
        // Signiertes Paket: [0x02][Nutzlaenge, 3 Byte little-endian][Signatur: 64 Byte][Nutzlast];
        // die P-256-Signatur deckt die Nutzlast ab. 0x03 ist das delegierte Format.
        private const byte SignedFormat = 0x02;

        internal static byte[] ReadFileBytes(string path)
        {
            return File.ReadAllBytes(path);
        }

        internal static string ToHexString(byte[] data)
        {
            return BitConverter.ToString(data).Replace("-", "");
        }

        /// <summary>
        /// Every byte is compared, so the time taken does not tell where two values differ.
        /// </summary>
        internal static bool FixedTimeEquals(byte[] left, byte[] right)
        {
            if (((left == null) || (right == null)) || (left.Length != right.Length))
            {
                return false;
            }
            int difference = 0;
            for (int index = 0; (index < left.Length); index++)
            {
                difference |= (left[index] ^ right[index]);
            }
            return (difference == 0);
        }

        /// <summary>
        /// The layout is checked before the signature: at least 68 bytes, and a header whose
        /// format and length fit the package.
        /// </summary>
        internal static byte[] UnwrapSignedPackage(byte[] package)
        {
            if ((((package == null) || (package.Length < 68)) || (package[0] != SignedFormat))
                        || ((package[1] | (package[2] << 8) | (package[3] << 16)) != (package.Length - 68)))
            {
                throw new InvalidDataException(Strings.Localize("Ungueltiges signiertes Paket.", "Invalid signed package."));
            }
            byte[] signature = new byte[64];
            byte[] payload = new byte[(package.Length - 68)];
            Buffer.BlockCopy(package, 4, signature, 0, 64);
            Buffer.BlockCopy(package, 68, payload, 0, payload.Length);
            if ((DelegatedPackage.VerifySignature(SessionConstants.EncodedBlob, payload, signature) == false))
            {
                throw new CryptographicException(Strings.Localize("Signatur ungueltig: Daten wurden veraendert oder stammen nicht vom Hersteller.", "Invalid signature: the data was modified or does not come from the vendor."));
            }
            return payload;
        }

        // Verschluesselt gespeichert: [IV: 16 Byte][AES-256-CBC, PKCS7]
        internal static byte[] DecryptLicense(byte[] data)
        {
            if (((data == null) || (data.Length < 32)) || ((data.Length % 16) != 0))
            {
                throw new CryptographicException(Strings.Localize("Lizenzdaten unvollstaendig.", "License data incomplete."));
            }
            using (Aes aes = Aes.Create())
            {
                aes.Key = Convert.FromBase64String(SessionConstants.EncodedDigest);
                byte[] iv = new byte[16];
                Buffer.BlockCopy(data, 0, iv, 0, 16);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    return decryptor.TransformFinalBlock(data, 16, (data.Length - 16));
                }
            }
        }

        /// <summary>
        /// A license file (.lic): decrypted, unwrapped and read. A delegated lease is no license
        /// file and is refused.
        /// </summary>
        internal static LicenseData LoadLicense(byte[] data)
        {
            byte[] plain = DecryptLicense(data);
            if (((plain.Length > 0) && (plain[0] == DelegatedPackage.FormatVersion)))
            {
                throw new InvalidDataException(Strings.Localize("Eine Online-Lizenz ist keine Lizenzdatei.", "An online license is not a license file."));
            }
            return LicenseData.Deserialize(UnwrapSignedPackage(plain));
        }
    }
}
