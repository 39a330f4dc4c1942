using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace App.Activation
{
    /// <summary>
    /// Which computer this is. The Device ID names the computer; the hardware binding (V2) holds
    /// one short hash per hardware fact, so that a license can survive one replaced part.
    /// </summary>
    internal static class LicenseService
    {
        private static readonly Regex HashPattern = new Regex("^[0-9A-F]{32}$", RegexOptions.CultureInvariant);
        private static readonly Regex EntryPattern = new Regex("^([a-z]+)=([0-9A-F]{16})$", RegexOptions.CultureInvariant);

        /// <summary>
        /// 32 hex digits from the computer's name and, on Windows, its installation GUID.
        /// </summary>
        internal static string GetMachineId()
        {
            string machineGuid = null;
            try
            {
                machineGuid = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
            }
            catch
            {
            }
            return Hash("machine|" + Environment.MachineName.ToUpperInvariant() + "|" + machineGuid).Substring(0, 32);
        }

        /// <summary>
        /// One line "cpu=…;disk=…;net=…"; a fact that cannot be read is left out.
        /// </summary>
        internal static string GetHardwareReport()
        {
            List<string> entries = new List<string>();
            AddEntry(entries, "cpu", delegate { return Environment.ProcessorCount + "|" + Environment.Is64BitOperatingSystem + "|" + Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER"); });
            // The drive the framework is installed on: the system drive on Windows, "/" on Linux.
            AddEntry(entries, "disk", delegate { return new DriveInfo(Path.GetPathRoot(typeof(object).Assembly.Location)).TotalSize.ToString(); });
            // The lowest address of a physical adapter, so the order of the adapters does not matter.
            AddEntry(entries, "net", delegate
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(adapter => (adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback) && (adapter.NetworkInterfaceType != NetworkInterfaceType.Tunnel))
                    .Select(adapter => adapter.GetPhysicalAddress().ToString())
                    .Where(address => (address.Length == 12) && (address != "000000000000"))
                    .OrderBy(address => address, StringComparer.Ordinal)
                    .FirstOrDefault();
            });
            return string.Join(";", entries);
        }

        private static void AddEntry(List<string> entries, string name, Func<string> readFact)
        {
            try
            {
                string fact = readFact();
                if ((string.IsNullOrEmpty(fact) == false))
                {
                    entries.Add(name + "=" + Hash(name + "|" + fact).Substring(0, 16));
                }
            }
            catch
            {
            }
        }

        private static string Hash(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return CryptoHelper.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(text)));
            }
        }

        /// <summary>
        /// The device request sent to the vendor: line 1 the Device ID, line 2 the hardware binding.
        /// </summary>
        internal static string GetHardwareSummary()
        {
            return GetMachineId() + Environment.NewLine + GetHardwareReport();
        }

        internal static bool IsValidHash(string value)
        {
            return ((value != null) && HashPattern.IsMatch(value));
        }

        /// <summary>
        /// Malformed parts and repeated names are passed over.
        /// </summary>
        internal static Dictionary<string, string> ParseHardwareReport(string report)
        {
            Dictionary<string, string> entries = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string part in (report ?? "").Split(';'))
            {
                Match match = EntryPattern.Match(part.Trim());
                if ((match.Success && (entries.ContainsKey(match.Groups[1].Value) == false)))
                {
                    entries.Add(match.Groups[1].Value, match.Groups[2].Value);
                }
            }
            return entries;
        }

        /// <summary>
        /// Upper case, letters and digits only, so "ab12-cd34 " reads as "AB12CD34".
        /// </summary>
        internal static string NormalizeId(string id)
        {
            StringBuilder builder = new StringBuilder();
            foreach (char c in (id ?? "").ToUpperInvariant())
            {
                if ((((c >= '0') && (c <= '9')) || ((c >= 'A') && (c <= 'Z'))))
                {
                    builder.Append(c);
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// A proof fits when at least two of its entries stand unchanged in the report, so one
        /// replaced part does not lock the user out; an empty or unreadable proof never fits.
        /// </summary>
        internal static bool HardwareMatches(string proof, string report)
        {
            Dictionary<string, string> current = ParseHardwareReport(report);
            int unchanged = 0;
            foreach (KeyValuePair<string, string> entry in ParseHardwareReport(proof))
            {
                string value;
                if ((current.TryGetValue(entry.Key, out value) && (value == entry.Value)))
                {
                    unchanged++;
                }
            }
            return (unchanged >= 2);
        }
    }
}
