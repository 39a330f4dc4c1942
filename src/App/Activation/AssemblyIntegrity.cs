/*
 * Checks that the assembly's bytes match a signed package, which is either appended to the file as
 * a trailer or kept next to it in a ".integrity" file. The trailer layout is: content, then the
 * package bytes, then a 4-byte length, then the marker. HasTrailer detects this layout,
 * ExtractTrailer and StripTrailer split it, and WriteWithTrailer writes it. VerifyAssembly hashes
 * only the content part with SHA-256 and compares a "name|1|hash" string against the unwrapped
 * package payload, throwing if they differ.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace App.Activation
{
    internal static class AssemblyIntegrity
    {
        /// <summary>
        /// The marker is the last bytes of a file that carries a trailer, so it can be recognised
        /// from the end alone.
        /// </summary>
        internal static readonly byte[] TrailerMarker = Encoding.ASCII.GetBytes("ASPTPOIG");
        private static bool HasTrailer(byte[] data)
        {
            // The file needs room for at least the marker and the 4-byte length field.
            if ((data.Length < TrailerMarker.Length + 4))
            {
                return false;
            }
            int markerStart = (data.Length - TrailerMarker.Length);
            for (int index = 0; (index < TrailerMarker.Length); index++)
            {
                if ((data[markerStart + index] != TrailerMarker[index]))
                {
                    return false;
                }
            }
            // The length is read with BitConverter, so it uses the platform byte order, the same
            // order WriteWithTrailer writes with.
            int trailerLength = BitConverter.ToInt32(data, (data.Length - TrailerMarker.Length - 4));
            // The length must fit in front of the length field. For a 100-byte file with the
            // 8-byte marker, only values from 0 to 88 are accepted.
            return ((trailerLength >= 0) && (trailerLength <= (data.Length - TrailerMarker.Length - 4)));
        }

        internal static byte[] StripTrailer(byte[] data)
        {
            if ((HasTrailer(data) == false))
            {
                return data;
            }
            int trailerLength = BitConverter.ToInt32(data, (data.Length - TrailerMarker.Length - 4));
            // Example: with 100 bytes of data and a 20-byte trailer, the content is 100 - 8 - 4 -
            // 20 = 68 bytes.
            byte[] content = new byte[(data.Length - TrailerMarker.Length - 4 - trailerLength)];
            Buffer.BlockCopy(data, 0, content, 0, content.Length);
            return content;
        }
        /// <summary>
        /// Reads the length without checking it, so callers use it only after HasTrailer has
        /// returned true.
        /// </summary>
        private static byte[] ExtractTrailer(byte[] data)
        {
            int trailerLength = BitConverter.ToInt32(data, (data.Length - TrailerMarker.Length - 4));
            byte[] trailer = new byte[trailerLength];
            Buffer.BlockCopy(data, (data.Length - TrailerMarker.Length - 4 - trailerLength), trailer, 0, trailerLength);
            return trailer;
        }

        internal static void WriteWithTrailer(string path, byte[] trailer)
        {
            // An existing trailer is stripped first, so writing again replaces the trailer instead
            // of stacking a second one.
            byte[] content = StripTrailer(File.ReadAllBytes(path));
            using (MemoryStream stream = new MemoryStream())
            {
                stream.Write(content, 0, content.Length);
                stream.Write(trailer, 0, trailer.Length);
                stream.Write(BitConverter.GetBytes(trailer.Length), 0, 4);
                stream.Write(TrailerMarker, 0, TrailerMarker.Length);
                File.WriteAllBytes(path, stream.ToArray());
            }
        }

        internal static void VerifyAssembly(string path)
        {
            // Assembly.Location is empty for an assembly loaded from a byte array, so a fixed path
            // under the user's Documents folder is tried instead. If that file is also missing,
            // the original path is kept and the read below throws.
            if ((string.IsNullOrEmpty(path)
                        || (File.Exists(path) == false)))
            {
                string fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "NinjaTrader 8", "bin", "Custom", "ASPSessions.dll");
                if (File.Exists(fallback))
                {
                    path = fallback;
                }
            }
            byte[] data = File.ReadAllBytes(path);
            byte[] signedPackage;
            byte[] content;
            if (HasTrailer(data))
            {
                signedPackage = ExtractTrailer(data);
                content = StripTrailer(data);
            }
            else
            {
                // Without a trailer, the package comes from a file next to the assembly, and the
                // whole file is hashed.
                signedPackage = CryptoHelper.ReadFileBytes((path + ".integrity"));
                content = data;
            }
            byte[] payload = CryptoHelper.UnwrapSignedPackage(signedPackage);
            string hash;
            using (SHA256 sha = SHA256.Create())
            {
                hash = CryptoHelper.ToHexString(sha.ComputeHash(content));
            }
            // The expected payload binds the product name, format version 1 and the
            // lowercase-or-uppercase hex hash produced by ToHexString.
            string expected = ("ASPSessions|" + 1 + "|" + hash);
            // Any difference, whether in the hash, the version or the name, raises a
            // CryptographicException. LicenseManager turns this into an invalid license.
            if ((CryptoHelper.FixedTimeEquals(payload, Encoding.ASCII.GetBytes(expected)) == false))
            {
                throw new CryptographicException(Strings.Localize("ASPSessions.dll wurde veraendert. Bitte das Original-Paket erneut importieren.", "ASPSessions.dll was modified. Please import the original package again."));
            }
        }
    }
}
