using System;
using System.Globalization;
using Norsarel.Licensing;

namespace App.Activation
{
    internal static class LicenseValidator
    {
        /// <summary>
        /// Reads the invariant ISO-8601 times the license files carry, as written by
        /// ToString("o"), with or without fraction and offset. A time without offset counts as
        /// UTC. Null, empty or malformed text gives false.
        /// </summary>
        internal static bool TryParseUtc(string text, out DateTime value)
        {
            return DateTime.TryParseExact(text, "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK", CultureInfo.InvariantCulture, (DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal), out value);
        }

        /// <summary>
        /// The expiry of the first entitlement for this product, or null when the license is of
        /// kind Lifetime, there is none or it cannot be read.
        /// </summary>
        internal static DateTime? GetExpiry(LicenseData license)
        {
            if ((((license == null) || (license.Kind == "Lifetime")) || (license.Entitlements == null)))
            {
                return default(DateTime?);
            }
            foreach (LicenseEntitlement entitlement in license.Entitlements)
            {
                if (((entitlement != null) && (entitlement.Product == "ASPSessions")))
                {
                    DateTime expiry;
                    return (TryParseUtc(entitlement.ExpiryUtc, out expiry) ? expiry : default(DateTime?));
                }
            }
            return default(DateTime?);
        }

        /// <summary>
        /// Checks, in this order: a license at all, this product, this computer, its hardware and,
        /// the expiry, which a Lifetime license does not have. A license without expiry passes here;
        /// LicenseManager.AllowRun decides whether it runs.
        /// </summary>
        internal static LicenseResult Validate(LicenseData license, string machineId, string hardwareReport, DateTime nowUtc)
        {
            if ((license == null))
            {
                return LicenseResult.CreateInvalid(Strings.Localize("Ungueltige Lizenz.", "Invalid license."));
            }
            if (((string.Equals(license.Product, "ASPSessions", StringComparison.OrdinalIgnoreCase) || OnlineLease.CoversProduct(license)) == false))
            {
                return LicenseResult.CreateInvalid(Strings.Localize("Die Lizenz gilt nicht fuer ASPSessions.", "The license does not cover ASPSessions."));
            }
            if ((string.Equals(LicenseService.NormalizeId(license.MachineId), machineId, StringComparison.Ordinal) == false))
            {
                return LicenseResult.CreateInvalid(Strings.Localize("Die Lizenz gehoert zu einem anderen Rechner.", "The license belongs to a different computer."));
            }
            if ((LicenseService.HardwareMatches(license.HardwareProof, hardwareReport) == false))
            {
                return LicenseResult.CreateInvalid(Strings.Localize("Die Hardware-Bindung der Lizenz passt nicht zu diesem Rechner.", "The license's hardware binding does not match this computer."));
            }
            DateTime? expiry = GetExpiry(license);
            if ((expiry.HasValue && (nowUtc >= expiry.Value)))
            {
                return LicenseResult.CreateInvalid(Strings.Localize("Lizenz abgelaufen am ", "License expired on ") + expiry.Value.ToLocalTime().ToString("g"));
            }
            return new LicenseResult(true, Strings.Localize("Lizenz aktiv · ", "License active · ") + license.Kind
                        + (expiry.HasValue ? (Strings.Localize(" · gueltig bis ", " · valid until ") + expiry.Value.ToLocalTime().ToString("g")) : "")
                        + " · " + license.LicenseId, license);
        }
    }
}
