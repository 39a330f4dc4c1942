/*
 * Tests LicenseValidator.Validate against a fixed machine id, hardware report and clock. A good
 * Beta or Lifetime license must pass. The product, machine, hardware and expiry checks must each
 * refuse with their own message. The tests also cover TryParseUtc, which reads license timestamps.
 * The license's machine id is written in a different form from the one Validate receives, so every
 * passing case also shows that the license id is normalised before comparison.
 */
using System;
using App.Activation;
using Norsarel.Licensing;
using Xunit;

namespace ASPSessions.Tests
{
    public class LicenseValidatorTests : TestSetup
    {
        private const string MachineId = "0123456789ABCDEF0123456789ABCDEF";
        private const string Report = "cpu=1111111111111111;disk=2222222222222222;net=3333333333333333";
        private static readonly DateTime Now = new DateTime(2026, 12, 15, 12, 0, 0, DateTimeKind.Utc);

        private static LicenseData License(string kind, string expiryUtc)
        {
            return new LicenseData
            {
                Version = 1, Kind = kind, Product = "ASPSessions", LicenseId = "L-1",
                // Written back by a vendor: lower case and separators.
                MachineId = " 01234567-89abcdef-01234567-89abcdef ", HardwareProof = Report,
                Entitlements = new[] { new LicenseEntitlement { Product = "ASPSessions", Kind = kind, ExpiryUtc = expiryUtc } }
            };
        }

        [Theory]
        [InlineData("Beta", "2027-01-15T00:00:00.0000000Z")]
        [InlineData("Lifetime", null)]
        public void Validate_accepts_a_good_license_of_each_kind(string kind, string expiryUtc)
        {
            // The message names the license kind. "valid until" appears only when there is an
            // expiry, which is parsed into Expiry as UTC.
            LicenseResult result = LicenseValidator.Validate(License(kind, expiryUtc), MachineId, Report, Now);

            Assert.True(result.IsValid, result.Message);
            Assert.Contains(kind, result.Message);
            Assert.Equal(expiryUtc == null ? default(DateTime?) : new DateTime(2027, 1, 15, 0, 0, 0, DateTimeKind.Utc), result.Expiry);
            Assert.Equal(expiryUtc != null, result.Message.Contains("valid until"));
        }

        [Theory]
        [InlineData("none", "Invalid license.")]
        [InlineData("product", "The license does not cover ASPSessions.")]
        [InlineData("machine", "The license belongs to a different computer.")]
        [InlineData("hardware", "The license's hardware binding does not match this computer.")]
        [InlineData("expired", "License expired on ")]
        public void Validate_refuses_each_fault_with_its_own_message(string fault, string message)
        {
            LicenseData license = License("Beta", "2027-01-15T00:00:00Z");
            DateTime now = Now;
            switch (fault)
            {
                case "none": license = null; break;
                case "product": license.Product = "Other"; license.Entitlements[0].Product = "Other"; break;
                case "machine": license.MachineId = "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF"; break;
                // Only cpu still matches the report, one entry where two are needed.
                case "hardware": license.HardwareProof = "cpu=1111111111111111;disk=AAAAAAAAAAAAAAAA;net=BBBBBBBBBBBBBBBB"; break;
                // Now is set exactly to the expiry instant, which already counts as expired. Only
                // the prefix is checked, since the message goes on after it.
                case "expired": now = new DateTime(2027, 1, 15, 0, 0, 0, DateTimeKind.Utc); break;
            }

            LicenseResult result = LicenseValidator.Validate(license, MachineId, Report, now);

            Assert.False(result.IsValid);
            Assert.StartsWith(message, result.Message);
        }

        [Fact]
        public void Validate_covers_the_product_through_its_field_or_an_entitlement_and_lets_Lifetime_outlive_an_expiry()
        {
            LicenseData byEntitlement = License("Beta", "2027-01-15T00:00:00Z");
            // The license's Product field names something else, but its entitlement still covers
            // ASPSessions, and that is enough.
            byEntitlement.Product = "Bundle";
            // A Lifetime license with an expiry already in the past stays valid, and its result
            // has no Expiry.
            LicenseData lifetime = License("Lifetime", "2026-01-01T00:00:00Z");

            Assert.True(LicenseValidator.Validate(byEntitlement, MachineId, Report, Now).IsValid);
            LicenseResult result = LicenseValidator.Validate(lifetime, MachineId, Report, Now);
            Assert.True(result.IsValid);
            Assert.Null(result.Expiry);
            Assert.DoesNotContain("valid until", result.Message);
        }

        /// <summary>
        /// An offset of +01:00 is converted back to 10:00 UTC, and text with no zone is taken as
        /// UTC. Non-ISO text and month 13 are refused. Every parsed value has Kind Utc.
        /// </summary>
        [Theory]
        [InlineData("2026-12-15T10:00:00.0000000Z", 10)]
        [InlineData("2026-12-15T10:00:00Z", 10)]
        [InlineData("2026-12-15T11:00:00+01:00", 10)]
        [InlineData("2026-12-15T10:00:00", 10)]
        [InlineData(null, -1)]
        [InlineData("", -1)]
        [InlineData("15.12.2026 10:00", -1)]
        [InlineData("2026-13-15T10:00:00Z", -1)]
        public void TryParseUtc_reads_iso_times_as_utc_and_refuses_anything_else(string text, int hour)
        {
            DateTime value;
            bool parsed = LicenseValidator.TryParseUtc(text, out value);

            Assert.Equal(hour >= 0, parsed);
            if (parsed)
            {
                Assert.Equal(new DateTime(2026, 12, 15, hour, 0, 0, DateTimeKind.Utc), value);
                Assert.Equal(DateTimeKind.Utc, value.Kind);
            }
        }
    }
}
