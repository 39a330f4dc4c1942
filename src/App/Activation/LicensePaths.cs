/*
 * Builds every licensing file path under the user's roaming application-data folder. The product
 * directory holds the product license and the clock state, while the shared directory holds the
 * imported license, online lease, stored key and revocation list. Each property combines its path
 * again on every access.
 */
using System;
using System.IO;

namespace App.Activation
{
    internal static class LicensePaths
    {
        private static string AppData { get { return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); } }
        internal static string DataDirectory { get { return Path.Combine(AppData, "ASPSessions"); } }
        internal static string ProductLicense { get { return Path.Combine(DataDirectory, "license.lic"); } }
        /// <summary>
        /// ImportLicense and OnlineLease create this directory before they write into it.
        /// </summary>
        internal static string SharedDirectory { get { return Path.Combine(AppData, "MilaBex"); } }
        internal static string SharedLicense { get { return Path.Combine(SharedDirectory, "license.lic"); } }
        internal static string LeaseLicense { get { return Path.Combine(SharedDirectory, "lease.lic"); } }
        internal static string OnlineKey { get { return Path.Combine(SharedDirectory, "online.key"); } }
        internal static string Revocations { get { return Path.Combine(SharedDirectory, "revoked.bin"); } }
    }
}
