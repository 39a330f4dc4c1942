/*
 * Gets and renews an online lease for a stored product key. Activate normalises the key, stores it
 * under DPAPI and starts a forced check. A timer starts unforced checks every five minutes, and
 * these go ahead only when the lease is missing, unreadable, does not cover the product or is
 * twelve hours old, and at most once every fifteen minutes. A check refreshes the revocation list,
 * posts a JSON lease request, and polls while the server answers "pending". It installs an "ok"
 * lease only after delegation, revocation, machine and hardware checks pass. Status text and an
 * error flag are kept for LicenseManager, and every lease change ends in LicenseManager.Refresh.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Norsarel.Licensing;

namespace App.Activation
{
    internal static class OnlineLease
    {
        internal const string LeaseEndpoint = "https://lease.example/api/v1/lease.php";
        internal const string RevocationEndpoint = "https://lease.example/api/v1/revoked.bin";
        /// <summary>
        /// This DPAPI entropy must be the same for Protect and Unprotect of the key file.
        /// </summary>
        private static readonly byte[] KeyEntropy = Encoding.UTF8.GetBytes("MilaBex-online-v1");
        private static readonly TimeSpan RenewAfter = TimeSpan.FromHours(12);
        private const int ClientVersion = 1;
        /// <summary>
        /// A valid key is "ASP" followed by 20 characters from digits and letters other than I, L,
        /// O and U, 23 characters in all.
        /// </summary>
        private static readonly Regex KeyPattern = new Regex("^ASP[0-9A-HJKMNP-TV-Z]{20}$", RegexOptions.CultureInvariant);
        private static Timer checkTimer;
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Set to 1 while a check is running. It is changed only through Interlocked in
        /// QueueOnlineCheck.
        /// </summary>
        private static int checkRunning;
        private static volatile string lastMessage;
        private static volatile bool lastWasError;
        /// <summary>
        /// This value is written only by the check worker. It is used to space unforced requests at
        /// least 15 minutes apart.
        /// </summary>
        private static DateTime lastCheckUtc = DateTime.MinValue;
        /// <summary>
        /// The JSON body of a lease request. The DataMember names are the wire field names.
        /// </summary>
        [DataContract]
        private sealed class LeaseRequest
        {
            [DataMember(Name = "action")]
            public string Action;
            [DataMember(Name = "key")]
            public string Key;
            [DataMember(Name = "machineId")]
            public string MachineId;
            [DataMember(Name = "hardwareProof")]
            public string HardwareProof;
            [DataMember(Name = "product")]
            public string Product;
            [DataMember(Name = "client")]
            public string Client;
            [DataMember(Name = "lang")]
            public string Language;
        }
        /// <summary>
        /// The server's JSON reply. Status is "ok" or "pending", and any other status is treated as
        /// a rejection described by Code and Message.
        /// </summary>
        [DataContract]
        private sealed class LeaseResponse
        {
            [DataMember(Name = "status")]
            public string Status = "";
            [DataMember(Name = "code")]
            public string Code = "";
            [DataMember(Name = "message")]
            public string Message = "";
            [DataMember(Name = "lease")]
            public string Lease = "";
            [DataMember(Name = "retryAfter")]
            public int RetryAfter = 5;
        }
        internal static string LastMessage { get { return lastMessage; } }
        internal static bool LastWasError { get { return lastWasError; } }
        internal static void StartBackgroundChecks()
        {
            lock (SyncRoot)
            {
                if (checkTimer != null) { return; }
                // The first tick comes after 20 seconds, then one every 5 minutes, and each tick
                // is unforced.
                checkTimer = new Timer(delegate(object state) { QueueOnlineCheck(false); }, null, TimeSpan.FromSeconds(20), TimeSpan.FromMinutes(5));
            }
        }

        internal static string NormalizeKey(string key)
        {
            StringBuilder builder = new StringBuilder();
            string normalized;
            string upper = (key ?? "").ToUpperInvariant();
            for (int index = 0; (index < upper.Length); index++)
            {
                char original = upper[index];
                char mapped;
                switch (original)
                {
                    case 'O':
                        mapped = '0';
                        break;
                    case 'I':
                    case 'L':
                        mapped = '1';
                        break;
                    default:
                        mapped = original;
                        break;
                }
                // Dashes, spaces and any non-ASCII characters are dropped.
                if (((mapped >= '0') && (mapped <= '9'))
                            || ((mapped >= 'A') && (mapped <= 'Z')))
                {
                    builder.Append(mapped);
                }
            }
            normalized = builder.ToString();
            // A key that already has the prefix, or that has any length other than 20, is returned
            // without the prefix added. The pattern check then decides whether it is valid.
            if (normalized.StartsWith("ASP", StringComparison.Ordinal))
            {
                return normalized;
            }
            if ((normalized.Length != 20))
            {
                return normalized;
            }
            return ("ASP" + normalized);
        }

        internal static bool IsValidKey(string key) { return KeyPattern.IsMatch(NormalizeKey(key)); }

        /// <summary>
        /// Expects a normalised 23-character key and splits the 20 characters after "ASP" into four
        /// groups of five. Any other input is returned as it is, or "" for null.
        /// </summary>
        internal static string FormatKey(string key)
        {
            if (((key == null) || (key.Length != 23)))
            {
                return (key ?? "");
            }
            return "ASP-" + key.Substring(3, 5) + "-" + key.Substring(8, 5) + "-" + key.Substring(13, 5) + "-" + key.Substring(18, 5);
        }

        internal static bool HasKey { get { return (ReadStoredKey() != null); } }
        internal static string MaskedKey
        {
            get
            {
                string key = ReadStoredKey();
                if ((key == null))
                {
                    return "";
                }
                // Only the last group is shown. A stored key has already matched the pattern, so
                // it is 23 characters long and the substring is in range.
                return ("ASP-•••••-•••••-•••••-" + key.Substring(18, 5));
            }
        }
        private static string ReadStoredKey()
        {
            try
            {
                if ((File.Exists(LicensePaths.OnlineKey) == false))
                {
                    return null;
                }
                byte[] plain = ProtectedData.Unprotect(CryptoHelper.ReadFileBytes(LicensePaths.OnlineKey), KeyEntropy, DataProtectionScope.CurrentUser);
                string key = Encoding.ASCII.GetString(plain);
                // A stored value that decrypts but does not match the pattern is treated as no
                // key.
                return ((KeyPattern.IsMatch(key) ? key : null));
            }
            catch
            {
            }
            return null;
        }
        /// <summary>
        /// Exceptions from writing or from DPAPI propagate, and Activate reports them as an error.
        /// </summary>
        private static void StoreKey(string key)
        {
            Directory.CreateDirectory(LicensePaths.SharedDirectory);
            ClockGuard.SaveFileAtomically(LicensePaths.OnlineKey, ProtectedData.Protect(Encoding.ASCII.GetBytes(key), KeyEntropy, DataProtectionScope.CurrentUser));
        }

        internal static string Activate(string key)
        {
            string normalized = NormalizeKey(key);
            if ((KeyPattern.IsMatch(normalized) == false))
            {
                return SetError(Strings.Localize("Ungueltiger Lizenzschluessel. Format: ASP-XXXXX-XXXXX-XXXXX-XXXXX", "Invalid license key. Format: ASP-XXXXX-XXXXX-XXXXX-XXXXX"));
            }
            try
            {
                StoreKey(normalized);
            }
            catch (Exception ex)
            {
                return SetError((Strings.Localize("Schluessel konnte nicht gespeichert werden: ", "Could not store the key: ") + ex.Message));
            }
            SetStatus(Strings.Localize("Online-Aktivierung laeuft …", "Online activation in progress …"));
            QueueOnlineCheck(true);
            // The worker runs in the background, so this usually returns the "in progress" text.
            // If a check was already running, no forced check is queued for the new key until a
            // later tick.
            return lastMessage;
        }

        /// <summary>
        /// Each delete is attempted separately, and a failed one is reported as an error instead of
        /// the removal. Imported license files are left alone, so the Refresh may still find a
        /// valid license.
        /// </summary>
        internal static void RemoveOnlineLicense()
        {
            string failure = null;
            try
            {
                if (File.Exists(LicensePaths.OnlineKey))
                {
                    File.Delete(LicensePaths.OnlineKey);
                }
            }
            catch (Exception ex)
            {
                failure = ex.Message;
            }
            try
            {
                if (File.Exists(LicensePaths.LeaseLicense))
                {
                    File.Delete(LicensePaths.LeaseLicense);
                }
            }
            catch (Exception ex)
            {
                // If both deletes fail, only the second message is kept.
                failure = ex.Message;
            }
            if ((failure != null))
            {
                SetError((Strings.Localize("Online-Lizenz konnte nicht entfernt werden: ", "Could not remove the online license: ") + failure));
            }
            else
            {
                SetStatus(Strings.Localize("Online-Lizenz auf diesem Rechner entfernt.", "Online license removed from this computer."));
            }
            LicenseManager.Refresh();
        }

        internal static void QueueOnlineCheck(bool force)
        {
            // The flag is set to 1 only when it is 0. Concurrent callers return at once, and the
            // force flag of a skipped call is lost.
            if ((Interlocked.CompareExchange(ref checkRunning, 1, 0) != 0))
            {
                return;
            }
            ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                try
                {
                    RunOnlineCheck(force);
                }
                catch (Exception ex)
                {
                    // Exceptions from InstallLease, such as a bad lease or a different machine,
                    // end up here as the error status.
                    SetError((Strings.Localize("Online-Pruefung fehlgeschlagen: ", "Online check failed: ") + ex.Message));
                }
                finally
                {
                    // The flag is cleared on every path, so later checks can run again.
                    Interlocked.Exchange(ref checkRunning, 0);
                }
            });
        }

        /// <summary>
        /// Any failure to read or parse the lease counts as a need for renewal.
        /// </summary>
        private static bool NeedsRenewal()
        {
            try
            {
                if ((File.Exists(LicensePaths.LeaseLicense) == false))
                {
                    return true;
                }
                DelegationCert cert;
                LicenseData license = DelegatedPackage.ReadLicense(CryptoHelper.ReadFileBytes(LicensePaths.LeaseLicense), out cert);
                DateTime issuedUtc;
                if ((LicenseValidator.TryParseUtc(license.IssuedUtc, out issuedUtc) == false))
                {
                    return true;
                }
                if ((CoversProduct(license) == false))
                {
                    return true;
                }
                // Example: a lease issued at 08:00 UTC needs renewal from 20:00 UTC onward.
                return ((DateTime.UtcNow - issuedUtc) >= RenewAfter);
            }
            catch
            {
            }
            return true;
        }
        /// <summary>
        /// Without entitlements, the top-level Product decides. The comparison ignores case, unlike
        /// the entitlement checks in LicenseManager.
        /// </summary>
        internal static bool CoversProduct(LicenseData license)
        {
            if ((license.Entitlements == null))
            {
                return string.Equals(license.Product, "ASPSessions", StringComparison.OrdinalIgnoreCase);
            }
            foreach (LicenseEntitlement entitlement in license.Entitlements)
            {
                if (((entitlement != null)
                            && string.Equals(entitlement.Product, "ASPSessions", StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }
            }
            return false;
        }
        private static void RunOnlineCheck(bool force)
        {
            string key = ReadStoredKey();
            if ((key == null))
            {
                return;
            }
            // A forced check skips both the renewal test and the 15-minute throttle.
            if ((force == false))
            {
                if ((NeedsRenewal() == false))
                {
                    return;
                }
                if (((DateTime.UtcNow - lastCheckUtc)
                            < TimeSpan.FromMinutes(15)))
                {
                    return;
                }
            }
            // The time is set before the request, so a failed attempt still delays the next
            // unforced one by 15 minutes.
            lastCheckUtc = DateTime.UtcNow;
            string machineId = LicenseService.GetMachineId();
            string hardwareReport = LicenseService.GetHardwareReport();
            // Hardware checks need a valid machine-id hash and at least two parsed hardware
            // entries. Otherwise no request is sent.
            if (((LicenseService.IsValidHash(machineId) == false)
                        || (LicenseService.ParseHardwareReport(hardwareReport).Count < 2)))
            {
                SetError(Strings.Localize("Hardware konnte nicht gelesen werden. Bitte NinjaTrader neu starten.", "Hardware could not be read. Please restart NinjaTrader."));
                return;
            }
            // The revocation list is updated first, so InstallLease checks against the newest list
            // available.
            UpdateRevocations();
            LeaseRequest request = new LeaseRequest();
            request.Action = "lease";
            request.Key = key;
            request.MachineId = machineId;
            request.HardwareProof = hardwareReport;
            request.Product = "ASPSessions";
            request.Client = ("ASPSessions/" + ClientVersion);
            request.Language = Strings.Localize("de", "en");
            // Only "pending" answers repeat the loop. Each wait is clamped to 2–15 seconds, so
            // RetryAfter 0 waits 2 seconds and 60 waits 15. Thirty attempts therefore last at most
            // about 7.5 minutes.
            for (int attempt = 0; (attempt < 30); attempt++)
            {
                LeaseResponse response = SendLeaseRequest(request);
                // Null covers network failures and replies that cannot be parsed. The existing
                // lease file is left untouched.
                if ((response == null))
                {
                    SetError(Strings.Localize("Server nicht erreichbar – letzte Online-Lizenz bleibt gueltig bis zu ihrem Ablauf.", "Server not reachable – the last online license stays valid until it expires."));
                    return;
                }
                if ((response.Status == "ok"))
                {
                    InstallLease(response.Lease);
                    return;
                }
                if ((response.Status == "pending"))
                {
                    if ((attempt == 0))
                    {
                        SetStatus(Strings.Localize("Online-Lizenz wird ausgestellt …", "Online license is being issued …"));
                    }
                    Thread.Sleep(TimeSpan.FromSeconds(Math.Max(2, Math.Min(15, response.RetryAfter))));
                    continue;
                }
                // These three codes remove the local lease and refresh, so it stops counting at
                // once. Other rejections only set the error text.
                if (((response.Code == "invalid_key")
                            || ((response.Code == "blocked")
                            || (response.Code == "no_active_product"))))
                {
                    try
                    {
                        if (File.Exists(LicensePaths.LeaseLicense))
                        {
                            File.Delete(LicensePaths.LeaseLicense);
                        }
                    }
                    catch
                    {
                    }
                    LicenseManager.Refresh();
                }
                SetError((string.IsNullOrEmpty(response.Message) ? (Strings.Localize("Online-Aktivierung abgelehnt (", "Online activation rejected (") + (response.Code + ")")) : response.Message));
                return;
            }
            // This is reached only after 30 consecutive "pending" answers.
            SetStatus(Strings.Localize("Aktivierung angenommen – die Online-Lizenz wird in Kuerze bereitgestellt (automatische Pruefung alle 15 Min.).", "Activation accepted – the online license will be provided shortly (automatic check every 15 min)."));
        }
        private static void InstallLease(string lease)
        {
            // Invalid Base64 makes Convert throw, and QueueOnlineCheck reports that as an error.
            byte[] package = Convert.FromBase64String((lease ?? ""));
            // Packages smaller than 69 bytes or larger than 64 KiB are rejected before any
            // parsing.
            if (((package.Length < 69)
                        || (package.Length > 65536)))
            {
                throw new InvalidDataException("Lease-Groesse ungueltig.");
            }
            DelegationCert cert;
            LicenseData license = DelegatedPackage.ReadLicense(package, out cert);
            // A package with no delegation certificate is rejected, so a plain license can never
            // be installed as a lease.
            if ((cert == null))
            {
                throw new CryptographicException("Online-Antwort ist keine delegierte Lease.");
            }
            string error = DelegationValidator.ValidateOnlineLicense(license, cert, DateTime.UtcNow, RevocationList.TryLoad(LicensePaths.Revocations));
            if ((error != null))
            {
                throw new CryptographicException(error);
            }
            // The lease must name this machine, compared ordinally after normalisation, and its
            // hardware proof must match the current report.
            if (((string.Equals(LicenseService.NormalizeId(license.MachineId), LicenseService.GetMachineId(), StringComparison.Ordinal) == false)
                        || (LicenseService.HardwareMatches(license.HardwareProof, LicenseService.GetHardwareReport()) == false)))
            {
                throw new CryptographicException(Strings.Localize("Online-Lizenz gehoert zu einem anderen Rechner.", "Online license belongs to a different computer."));
            }
            Directory.CreateDirectory(LicensePaths.SharedDirectory);
            // The file is written only after every check has passed. The Refresh that follows
            // loads it through LoadLeaseLicense.
            ClockGuard.SaveFileAtomically(LicensePaths.LeaseLicense, package);
            SetStatus(Strings.Localize("Online-Lizenz aktualisiert.", "Online license updated."));
            LicenseManager.Refresh();
        }

        /// <summary>
        /// This is best effort: any failure leaves the stored list in place.
        /// </summary>
        private static void UpdateRevocations()
        {
            try
            {
                byte[] data = HttpRequest("GET", RevocationEndpoint, null);
                if (((data == null)
                            || ((data.Length < 68)
                            || (data.Length > 65536))))
                {
                    return;
                }
                RevocationList downloaded = RevocationList.Parse(data);
                RevocationList stored = RevocationList.TryLoad(LicensePaths.Revocations);
                DateTime storedIssued;
                DateTime downloadedIssued;
                // A stored list is replaced only by a strictly newer one. If no list is stored or
                // either date fails to parse, the download is saved anyway. Example: stored 10:00,
                // downloaded 10:00 keeps the stored list, while downloaded 10:05 replaces it.
                if (((stored != null)
                            && ((LicenseValidator.TryParseUtc(stored.IssuedUtc, out storedIssued)
                            && (LicenseValidator.TryParseUtc(downloaded.IssuedUtc, out downloadedIssued)
                            && (downloadedIssued <= storedIssued))))))
                {
                    return;
                }
                Directory.CreateDirectory(LicensePaths.SharedDirectory);
                ClockGuard.SaveFileAtomically(LicensePaths.Revocations, data);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Serialises the request to JSON, posts it and parses the reply. It returns null on
        /// transport or parse failure.
        /// </summary>
        private static LeaseResponse SendLeaseRequest(LeaseRequest request)
        {
            byte[] body;
            byte[] reply;
            using (MemoryStream stream = new MemoryStream())
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(LeaseRequest));
                serializer.WriteObject(stream, request);
                body = stream.ToArray();
            }
            reply = HttpRequest("POST", LeaseEndpoint, body);
            if ((reply == null))
            {
                return null;
            }
            try
            {
                using (MemoryStream stream = new MemoryStream(reply))
                {
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(LeaseResponse));
                    return ((LeaseResponse)(serializer.ReadObject(stream)));
                }
            }
            catch
            {
            }
            return null;
        }
        private static byte[] HttpRequest(string method, string url, byte[] body)
        {
            try
            {
                // ASPSESSIONS_LEASE_SERVER (for example http://127.0.0.1:8765) replaces the scheme,
                // host and port of both endpoints; the paths stay.
                string server = Environment.GetEnvironmentVariable("ASPSESSIONS_LEASE_SERVER");
                if ((string.IsNullOrEmpty(server) == false))
                {
                    url = new Uri(new Uri(server), new Uri(url).AbsolutePath).ToString();
                }
                // TLS 1.2 is added to the protocols already enabled. This setting applies to the
                // whole process.
                ServicePointManager.SecurityProtocol = (ServicePointManager.SecurityProtocol | SecurityProtocolType.Tls12);
                HttpWebRequest request = ((HttpWebRequest)(WebRequest.Create(url)));
                request.Method = method;
                request.Timeout = 15000;
                request.ReadWriteTimeout = 15000;
                request.UserAgent = ("ASPSessions-LeaseClient/" + ClientVersion);
                // Redirects are not followed.
                request.AllowAutoRedirect = false;
                if ((body != null))
                {
                    request.ContentType = "application/json; charset=utf-8";
                    request.ContentLength = body.Length;
                    using (Stream requestStream = request.GetRequestStream())
                    {
                        requestStream.Write(body, 0, body.Length);
                    }
                }
                HttpWebResponse response;
                try
                {
                    response = ((HttpWebResponse)(request.GetResponse()));
                }
                catch (WebException ex)
                {
                    // HTTP error statuses still carry a body, so they are read like normal
                    // replies. Null is returned only when there is no response at all, such as on
                    // a timeout or a failed connection.
                    response = (ex.Response as HttpWebResponse);
                    if ((response == null))
                    {
                        return null;
                    }
                }
                using (response)
                {
                    using (Stream responseStream = response.GetResponseStream())
                    {
                        using (MemoryStream buffer = new MemoryStream())
                        {
                            byte[] chunk = new byte[8192];
                            int read;
                            while (((read = responseStream.Read(chunk, 0, chunk.Length))
                                        > 0))
                            {
                                buffer.Write(chunk, 0, read);
                                // Reading stops with null once more than 128 KiB has arrived.
                                if ((buffer.Length > 131072))
                                {
                                    return null;
                                }
                            }
                            // GET results are used only with status 200, while POST bodies are
                            // returned for any status so the server's JSON error can be parsed.
                            if (((method == "GET")
                                        && (response.StatusCode != HttpStatusCode.OK))) { return null; }
                            return buffer.ToArray();
                        }
                    }
                }
            }
            catch
            {
            }
            return null;
        }
        /// <summary>
        /// The two volatile fields are written one after the other, not as a pair. A reader may
        /// briefly see a new flag with the old message.
        /// </summary>
        private static string SetStatus(string message)
        {
            lastWasError = false;
            lastMessage = message;
            return message;
        }
        private static string SetError(string message)
        {
            lastWasError = true;
            lastMessage = message;
            return message;
        }
    }
}
