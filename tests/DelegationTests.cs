/*
 * Tests the checks on an online lease signed under a delegation certificate. They cover the
 * certificate's time window, lease length, kinds and products, its revocation by serial, and the
 * version and issue time of the lease. The tests also cover the byte layout that DelegatedPackage
 * packs and unpacks, and how RevocationList matches, serializes and loads. A fixed clock keeps
 * every time window independent of when the tests run.
 */
using System;
using System.IO;
using App.Activation;
using Norsarel.Licensing;
using Xunit;

namespace ASPSessions.Tests
{
    public class DelegationTests : TestSetup
    {
        private static readonly DateTime Now = new DateTime(2026, 12, 15, 12, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// The certificate's window contains Now. It allows leases of up to 14 days, for the
        /// Subscription kind and the ASPSessions product only.
        /// </summary>
        private static DelegationCert Cert()
        {
            return new DelegationCert
            {
                Serial = "S-1", NotBeforeUtc = "2026-12-01T00:00:00Z", NotAfterUtc = "2027-01-01T00:00:00Z",
                MaxLeaseDays = 14, Kinds = new[] { "Subscription" }, Products = new[] { "ASPSessions" }
            };
        }

        /// <summary>
        /// A version 3 online lease issued the day before Now. It has one Subscription entitlement
        /// that ends seven days after issue, inside the certificate's 14 days.
        /// </summary>
        private static LicenseData Lease()
        {
            return new LicenseData
            {
                Version = 3, Kind = "Online", IssuedUtc = "2026-12-14T00:00:00Z",
                Entitlements = new[] { new LicenseEntitlement { Product = "ASPSessions", Kind = "Subscription", ExpiryUtc = "2026-12-21T00:00:00Z" } }
            };
        }

        [Fact]
        public void ValidateOnlineLicense_admits_a_lease_within_the_certificates_limits()
        {
            RevocationList crl = new RevocationList { IssuedUtc = "2026-12-14T00:00:00Z", Serials = new[] { "S-2" } };

            // A null result means no objection. The call with lease, certificate and list all null
            // also returns null.
            Assert.Null(DelegationValidator.ValidateOnlineLicense(Lease(), Cert(), Now, crl));
            Assert.Null(DelegationValidator.ValidateOnlineLicense(null, null, Now, null));
        }

        [Theory]
        [InlineData("days", "Invalid delegation certificate.")]
        [InlineData("kinds", "Invalid delegation certificate.")]
        [InlineData("revoked", "The online signing key was revoked. Please activate the indicator online again.")]
        [InlineData("version", "Invalid online license.")]
        [InlineData("issued", "Online license outside the signing key's validity.")]
        [InlineData("keyExpired", "The online signing key has expired.")]
        [InlineData("lifetime", "Online license contains a license kind that is not allowed.")]
        [InlineData("product", "Online license contains a product that is not allowed.")]
        [InlineData("tooLong", "Online license has an invalid duration.")]
        public void ValidateOnlineLicense_refuses_what_the_certificate_does_not_allow(string fault, string message)
        {
            DelegationCert cert = Cert();
            LicenseData lease = Lease();
            DateTime now = Now;
            switch (fault)
            {
                // 14 days is accepted and 63 is refused, so the certificate's own limit on lease
                // days has an upper bound.
                case "days": cert.MaxLeaseDays = 63; break;
                case "kinds": cert.Kinds = null; break;
                case "revoked": break;
                case "version": lease.Version = 2; break;
                case "issued": lease.IssuedUtc = "2026-11-30T00:00:00Z"; break;
                // Now is moved past the certificate's NotAfterUtc, while the lease itself is
                // unchanged.
                case "keyExpired": now = new DateTime(2027, 1, 15, 0, 0, 1, DateTimeKind.Utc); break;
                // Lifetime is refused even though the certificate lists it, so an online lease
                // cannot carry that kind.
                case "lifetime": lease.Entitlements[0].Kind = "Lifetime"; cert.Kinds = new[] { "Lifetime" }; break;
                case "product": lease.Entitlements[0].Product = "Other"; break;
                // The expiry falls 14 days and one second after IssuedUtc, which is one second
                // over MaxLeaseDays.
                case "tooLong": lease.Entitlements[0].ExpiryUtc = "2026-12-28T00:00:01Z"; break;
            }
            // Every case except "revoked" lists the lower-case "s-1", which must not match "S-1".
            // So these cases also show that serial matching is case-sensitive.
            RevocationList crl = new RevocationList { Serials = new[] { fault == "revoked" ? "S-1" : "s-1" } };

            Assert.Equal(message, DelegationValidator.ValidateOnlineLicense(lease, cert, now, crl));
        }

        /// <summary>
        /// The rows show the following: a 67-byte certificate is refused while 300 bytes passes, a
        /// signature must have 64 bytes and not 63, a 1-byte license is refused while 2 bytes
        /// passes, and a 4097-byte certificate is refused.
        /// </summary>
        [Theory]
        [InlineData(67, 64, 2)]
        [InlineData(68, 63, 2)]
        [InlineData(68, 64, 1)]
        [InlineData(4097, 64, 2)]
        public void Pack_refuses_parts_of_the_wrong_size(int certLength, int signatureLength, int licenseLength)
        {
            Assert.Throws<InvalidDataException>(() => DelegatedPackage.Pack(new byte[certLength], new byte[signatureLength], new byte[licenseLength]));
        }

        [Fact]
        public void Unpack_reads_the_layout_that_Pack_writes_and_refuses_a_broken_one()
        {
            byte[] package = DelegatedPackage.Pack(new byte[300], new byte[64], new byte[2]);
            DelegationCert cert = new DelegationCert();

            // The header is format byte 3 followed by the certificate length in two little-endian
            // bytes: 300 is 0x012C, written as 0x2C, 0x01.
            Assert.Equal(new byte[] { 0x03, 0x2C, 0x01 }, new[] { package[0], package[1], package[2] });
            // The layout fits, so Unpack reaches the certificate, which is no signed package.
            Assert.Throws<InvalidDataException>(() => DelegatedPackage.Unpack(package, out cert));
            // Unpack sets its out value to null before it throws, even though the caller passed in
            // an object.
            Assert.Null(cert);
            package[2] = 0x02;
            Assert.Throws<InvalidDataException>(() => DelegatedPackage.Unpack(package, out cert));
            Assert.Throws<InvalidDataException>(() => DelegatedPackage.Unpack(new byte[136], out cert));
            Assert.Throws<InvalidDataException>(() => DelegatedPackage.Unpack(new byte[200], out cert));
        }

        [Fact]
        public void RevocationList_matches_serials_exactly_and_refuses_an_unsigned_list()
        {
            // Contains compares exactly: case matters, an empty serial never matches, and a list
            // without serials contains nothing.
            RevocationList list = new RevocationList { Serials = new[] { "S-1" } };
            string missing = Path.Combine(Root, "no-such-list.bin");

            Assert.True(list.Contains("S-1"));
            Assert.False(list.Contains("s-1"));
            Assert.False(list.Contains(""));
            Assert.False(new RevocationList().Contains("S-1"));
            Assert.Null(RevocationList.TryLoad(missing));
            File.WriteAllBytes(missing, RevocationList.Serialize(list));
            // TryLoad returns null both for a missing file and for an unsigned serialized list,
            // while Parse throws on the same bytes.
            Assert.Null(RevocationList.TryLoad(missing));
            Assert.Throws<InvalidDataException>(() => RevocationList.Parse(RevocationList.Serialize(list)));
        }
    }
}
