/*
 * Holds the process-wide license state and re-evaluates it under one lock, both on a 15-second
 * timer and on demand. Refresh verifies the assembly, then tries three sources in order: the
 * shared imported license, the online lease, and the product license. It keeps the first valid
 * one; if none is valid, it keeps the first non-null failure, checked in the order lease, shared,
 * product. The result is published through a volatile field, and the trial expiry is stored as
 * ticks so it can be read without the lock. The Changed event fires when validity or message
 * changes. ImportLicense validates a file, saves it to the shared location and then refreshes.
 */
using System;
using System.IO;
using System.Threading;
using Norsarel.Licensing;

namespace App.Activation
{
    internal static class LicenseManager
    {
        /// <summary>
        /// This lock serialises Refresh, StartPolling and ImportLicense. Monitor locks are
        /// reentrant, so ImportLicense can call Refresh while holding it.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// A single guard is shared by all license sources, so its highest-seen time carries over
        /// between refreshes.
        /// </summary>
        private static readonly ClockGuard clock = new ClockGuard(Path.Combine(LicensePaths.DataDirectory, "beta-clock.dat"));
        private static volatile LicenseResult current = LicenseResult.CreateInvalid(Strings.Localize("Keine Lizenz importiert.", "No license imported."));
        private static Timer pollTimer;
        /// <summary>
        /// A value of 0 means there is no trial. The value is a long so that it can be written and
        /// read with Interlocked.
        /// </summary>
        private static long trialUntilTicks;
        internal static event Action Changed;

        internal static LicenseResult Current { get { return current; } }
        internal static DateTime? TrialUntilUtc
        {
            get
            {
                // Interlocked.Read keeps the 64-bit read atomic in 32-bit processes.
                long ticks = Interlocked.Read(ref trialUntilTicks);
                if ((ticks == 0))
                {
                    return default(DateTime?);
                }
                return new DateTime(ticks, DateTimeKind.Utc);
            }
        }
        /// <summary>
        /// Reports an expiry only for trial-type licenses: the "Beta" kind, or an entitlement for
        /// this product with the note "Test". Subscriptions, Lifetime licenses and invalid results
        /// give null.
        /// </summary>
        private static DateTime? GetTrialExpiry(LicenseResult result)
        {
            if ((((result == null)
                        || (result.IsValid == false))
                        || (result.License == null))
                        || (result.Expiry.HasValue == false))
            {
                return default(DateTime?);
            }
            if ((result.License.Kind == "Beta"))
            {
                return result.Expiry;
            }
            if ((result.License.Entitlements != null))
            {
                foreach (LicenseEntitlement entitlement in result.License.Entitlements)
                {
                    if (((entitlement != null)
                                && (entitlement.Product == "ASPSessions"))
                                && (entitlement.Note == "Test"))
                    {
                        return result.Expiry;
                    }
                }
            }
            return default(DateTime?);
        }

        internal static string StatusMessage
        {
            get
            {
                LicenseResult result = current;
                // An expired valid license gets its own message, ahead of any online status.
                if ((result.IsValid && result.Expiry.HasValue)
                            && (DateTime.UtcNow >= result.Expiry.Value))
                {
                    return Strings.Localize("Die Beta-Lizenz ist abgelaufen. Bitte Verlaengerung oder Lifetime-Lizenz anfordern.", "The Beta license has expired. Please request an extension or a Lifetime license.");
                }
                string onlineMessage = OnlineLease.LastMessage;
                // Online text is appended when the local result is invalid or the last online step
                // failed. Example result: "No license imported.  ·  Server not reachable – …".
                if (((string.IsNullOrEmpty(onlineMessage) == false)
                            && ((result.IsValid == false)
                            || OnlineLease.LastWasError)))
                {
                    return ((result.Message + "  ·  ") + onlineMessage);
                }
                return result.Message;
            }
        }

        internal static bool AllowRun
        {
            get
            {
                LicenseResult result = current;
                // A valid license is allowed to run only if its kind is "Lifetime" or if its
                // expiry is still in the future. A valid non-Lifetime license with no expiry
                // returns false.
                if (((result.IsValid == false) || (result.License == null)))
                {
                    return false;
                }
                return ((result.License.Kind == "Lifetime") || ((result.Expiry.HasValue && (DateTime.UtcNow < result.Expiry.Value))));
            }
        }
        internal static void StartPolling()
        {
            lock (SyncRoot)
            {
                // Calling this more than once has no further effect, because the timer already
                // exists.
                if ((pollTimer != null))
                {
                    return;
                }
                // The first refresh runs synchronously, so Current is filled before the method
                // returns. The timer first fires 15 seconds later.
                Refresh();
                // Timer callbacks run on thread-pool threads. Overlapping ticks wait on SyncRoot
                // inside Refresh, so they run one after another.
                pollTimer = new Timer(delegate(object state) { Refresh(); }, null, TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15));
                OnlineLease.StartBackgroundChecks();
            }
        }
        /// <summary>
        /// Returns null when no lease file exists, and an invalid result with a message for any
        /// failure. The delegation and revocation checks come first, and the machine and hardware
        /// validation comes after them.
        /// </summary>
        private static LicenseResult LoadLeaseLicense(string path)
        {
            if ((File.Exists(path) == false))
            {
                return null;
            }
            try
            {
                DelegationCert cert;
                LicenseData license = DelegatedPackage.ReadLicense(CryptoHelper.ReadFileBytes(path), out cert);
                DateTime nowUtc = DateTime.UtcNow;
                // The revocation list is read from the copy on disk, which
                // OnlineLease.UpdateRevocations keeps up to date.
                string error = DelegationValidator.ValidateOnlineLicense(license, cert, nowUtc, RevocationList.TryLoad(LicensePaths.Revocations));
                if ((error != null))
                {
                    return LicenseResult.CreateInvalid(error);
                }
                LicenseEntitlement entitlement = null;
                if ((license.Entitlements != null))
                {
                    // Only the first entitlement for this product is used, and it decides the
                    // label in the status message.
                    foreach (LicenseEntitlement candidate in license.Entitlements)
                    {
                        if ((candidate != null)
                                    && (candidate.Product == "ASPSessions"))
                        {
                            entitlement = candidate;
                            break;
                        }
                    }
                }
                LicenseResult result = LicenseValidator.Validate(license, LicenseService.GetMachineId(), LicenseService.GetHardwareReport(), nowUtc);
                if ((result.IsValid == false))
                {
                    return result;
                }
                if (result.Expiry.HasValue)
                {
                    // A set-back clock throws here, and the catch below turns that into an invalid
                    // result.
                    clock.CheckClock(nowUtc);
                }
                bool isLifetime = (entitlement != null)
                            && (entitlement.Note == "Lifetime");
                // The label is "Lifetime" for the Lifetime note, "Trial" for the Test note, and
                // "Subscription" otherwise, including when no entitlement matched.
                string message = Strings.Localize("Online-Lizenz aktiv", "Online license active")
                            + (isLifetime ? " · Lifetime" : ((entitlement != null) && (entitlement.Note == "Test")) ? Strings.Localize(" · Testphase", " · Trial") : Strings.Localize(" · Abo", " · Subscription"))
                            + Strings.Localize(" · gueltig bis ", " · valid until ")
                            + result.Expiry.Value.ToLocalTime().ToString("g")
                            + Strings.Localize(" (verlaengert sich automatisch online)", " (renews automatically online)")
                            + " · "
                            + license.LicenseId;
                // A new result carries the custom message while keeping the validated license.
                return new LicenseResult(true, message, license);
            }
            catch (Exception ex)
            {
                return LicenseResult.CreateInvalid((Strings.Localize("Online-Lizenz ungueltig: ", "Online license invalid: ") + ex.Message));
            }
        }
        /// <summary>
        /// Uses the same contract as LoadLeaseLicense: null means there is no file, and an invalid
        /// result means the file was present but failed.
        /// </summary>
        private static LicenseResult LoadLicenseFile(string path)
        {
            if ((File.Exists(path) == false))
            {
                return null;
            }
            try
            {
                LicenseResult result = LicenseValidator.Validate(CryptoHelper.LoadLicense(CryptoHelper.ReadFileBytes(path)), LicenseService.GetMachineId(), LicenseService.GetHardwareReport(), DateTime.UtcNow);
                if ((result.IsValid && result.Expiry.HasValue))
                {
                    clock.CheckClock(DateTime.UtcNow);
                }
                return result;
            }
            catch (Exception ex)
            {
                return LicenseResult.CreateInvalid((Strings.Localize("Lizenzpruefung fehlgeschlagen: ", "License check failed: ") + ex.Message));
            }
        }

        internal static void Refresh()
        {
            lock (SyncRoot)
            {
                LicenseResult result;
                try
                {
                    // A failed integrity check throws, and the outer catch turns it into an
                    // invalid state rather than letting it escape the timer.
                    AssemblyIntegrity.VerifyAssembly(typeof(LicenseManager).Assembly.Location);
                    LicenseResult shared = LoadLicenseFile(LicensePaths.SharedLicense);
                    if (((shared != null)
                                && (shared.IsValid == true)))
                    {
                        result = shared;
                    }
                    else
                    {
                        LicenseResult lease = LoadLeaseLicense(LicensePaths.LeaseLicense);
                        if (((lease != null)
                                    && (lease.IsValid == true)))
                        {
                            result = lease;
                        }
                        else
                        {
                            LicenseResult product = LoadLicenseFile(LicensePaths.ProductLicense);
                            if (((product != null)
                                        && (product.IsValid == true)))
                            {
                                result = product;
                            }
                            else
                            {
                                // No source was valid. A lease failure is reported first, then a
                                // shared failure, then a product failure. If none of the files
                                // exist, the result is "No license imported".
                                result = lease ?? shared ?? product ?? LicenseResult.CreateInvalid(Strings.Localize("Keine Lizenz importiert.", "No license imported."));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    result = LicenseResult.CreateInvalid((Strings.Localize("Lizenzpruefung fehlgeschlagen: ", "License check failed: ") + ex.Message));
                }
                // Only validity and message are compared. Because the message includes the expiry
                // time, a renewed lease still counts as a change.
                bool changed = result.IsValid != current.IsValid
                            || result.Message != current.Message;
                current = result;
                DateTime? trialUntil = GetTrialExpiry(result);
                // Ticks are stored in UTC. For example, a trial ending 2 hours from now stores
                // DateTime.UtcNow.AddHours(2).Ticks, and anything that is not a trial stores 0.
                Interlocked.Exchange(ref trialUntilTicks, (trialUntil.HasValue ? trialUntil.Value.ToUniversalTime().Ticks : 0));
                if (changed)
                {
                    // A copy of the delegate is taken, and each handler runs in its own try block,
                    // so a throwing subscriber stops neither the others nor the timer. Handlers
                    // run on the caller's thread while the lock is held.
                    Action handlers = Changed;
                    if ((handlers != null))
                    {
                        foreach (Action handler in handlers.GetInvocationList())
                        {
                            try
                            {
                                handler();
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Unlike Refresh, this method lets failures from the integrity check, the file read or
        /// parsing reach the caller. An invalid license is returned without being saved.
        /// </summary>
        internal static LicenseResult ImportLicense(string path)
        {
            lock (SyncRoot)
            {
                AssemblyIntegrity.VerifyAssembly(typeof(LicenseManager).Assembly.Location);
                byte[] data = CryptoHelper.ReadFileBytes(path);
                LicenseResult result = LicenseValidator.Validate(CryptoHelper.LoadLicense(data), LicenseService.GetMachineId(), LicenseService.GetHardwareReport(), DateTime.UtcNow);
                if ((result.IsValid == false))
                {
                    return result;
                }
                if (result.Expiry.HasValue)
                {
                    clock.CheckClock(DateTime.UtcNow);
                }
                Directory.CreateDirectory(LicensePaths.SharedDirectory);
                // The file is saved to SharedLicense, which Refresh checks first. The method
                // returns current after the refresh, and that can differ from the result validated
                // above.
                ClockGuard.SaveFileAtomically(LicensePaths.SharedLicense, data);
                Refresh();
                return current;
            }
        }
    }
}
