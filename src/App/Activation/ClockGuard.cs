/*
 * Detects a Windows clock that has been set back by comparing the current time with two
 * references. One is the process start time plus the elapsed time of a monotonic Stopwatch. The
 * other is the highest UTC time ever saved to a DPAPI-protected state file for the current user.
 * CheckClock loads the saved time, throws if the given time is more than five minutes behind
 * either reference, and saves the time when it has moved forward. SaveFileAtomically writes
 * through a temporary file, and other classes reuse it for their license and key files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace App.Activation
{
    internal sealed class ClockGuard
    {
        private readonly string statePath;
        /// <summary>
        /// This value only ever grows within one instance. It combines saved values with the times
        /// seen during this run.
        /// </summary>
        private DateTime highestSeenUtc;
        private readonly DateTime startUtc = DateTime.UtcNow;
        private readonly Stopwatch uptime = Stopwatch.StartNew();
        internal ClockGuard(string path)
        {
            statePath = path;
        }

        internal void CheckClock(DateTime nowUtc)
        {
            if (File.Exists(statePath))
            {
                try
                {
                    // The entropy string must match the one used for Protect below, or Unprotect
                    // fails.
                    byte[] plain = ProtectedData.Unprotect(CryptoHelper.ReadFileBytes(statePath), Encoding.UTF8.GetBytes("ASPSessions-clock-v1"), DataProtectionScope.CurrentUser);
                    DateTime stored;
                    if ((LicenseValidator.TryParseUtc(Encoding.UTF8.GetString(plain), out stored) && (stored > highestSeenUtc)))
                    {
                        highestSeenUtc = stored;
                    }
                }
                catch
                {
                    // A state file that is unreadable or corrupt is deleted and ignored, so the
                    // check then relies only on process uptime until a new value is saved.
                    try
                    {
                        File.Delete(statePath);
                    }
                    catch
                    {
                    }
                }
            }
            // Example: the process started at 10:00 and has run for 2 hours, so 12:00 is expected.
            // A reported time of 11:50 plus 5 minutes is 11:55, which is earlier than 12:00, so
            // the check throws.
            DateTime expectedNow = startUtc.Add(uptime.Elapsed);
            if (((nowUtc.AddMinutes(5) < expectedNow)
                        || (nowUtc.AddMinutes(5) < highestSeenUtc)))
            {
                throw new CryptographicException(Strings.Localize("Zurueckgestellte Windows-Uhr erkannt. Bitte Uhrzeit korrigieren.", "A set-back Windows clock was detected. Please correct the time."));
            }
            // The file is rewritten only when time has moved past the saved maximum, so equal or
            // earlier times cause no write.
            if ((nowUtc > highestSeenUtc))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(statePath));
                SaveFileAtomically(statePath, ProtectedData.Protect(Encoding.UTF8.GetBytes(nowUtc.ToString("o", System.Globalization.CultureInfo.InvariantCulture)), Encoding.UTF8.GetBytes("ASPSessions-clock-v1"), DataProtectionScope.CurrentUser));
                highestSeenUtc = nowUtc;
            }
        }

        internal static void SaveFileAtomically(string path, byte[] data)
        {
            // A random temporary name in the same directory lets concurrent writers avoid clashing
            // with each other.
            string tempPath = (path + "." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllBytes(tempPath, data);
                if (File.Exists(path))
                {
                    // File.Replace swaps in the new file over an existing one. File.Move is used
                    // when no target exists yet. If either step throws, the finally block deletes
                    // the leftover temporary file.
                    File.Replace(tempPath, path, null);
                    return;
                }
                File.Move(tempPath, path);
            }
            finally
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
        }
    }
}
