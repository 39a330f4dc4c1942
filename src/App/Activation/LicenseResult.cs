using System;
using Norsarel.Licensing;

namespace App.Activation
{
    /// <summary>
    /// The outcome of a license check. Expiry is read from the license itself (see
    /// LicenseValidator.GetExpiry), so every result built for a license carries it.
    /// </summary>
    internal sealed class LicenseResult
    {
        internal LicenseResult(bool isValid, string message, LicenseData license)
        {
            IsValid = isValid;
            Message = message;
            License = license;
            Expiry = LicenseValidator.GetExpiry(license);
        }

        internal static LicenseResult CreateInvalid(string message)
        {
            return new LicenseResult(false, message, null);
        }

        internal bool IsValid { get; private set; }
        internal string Message { get; private set; }
        internal LicenseData License { get; private set; }
        // UTC; null when the license has no expiry for this product, as a Lifetime license.
        internal DateTime? Expiry { get; private set; }
    }
}
