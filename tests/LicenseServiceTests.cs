/*
 * Tests LicenseService, which identifies the device. A machine id is a 32-character upper-case hex
 * hash, and the hardware report is a semicolon-separated list of name=value entries. The first
 * test runs on the real machine and checks that both values are stable. The others feed fixed
 * strings to the parser, the id normaliser, the hash check and the hardware comparison.
 */
using System;
using System.Collections.Generic;
using App.Activation;
using Xunit;

namespace ASPSessions.Tests
{
    public class LicenseServiceTests : TestSetup
    {
        [Fact]
        public void Device_identity_is_stable_and_the_request_holds_both_lines()
        {
            // These values come from the machine running the test, so the test checks only their
            // form and whether they repeat.
            string machineId = LicenseService.GetMachineId();
            string report = LicenseService.GetHardwareReport();

            Assert.True(LicenseService.IsValidHash(machineId), machineId);
            Assert.Equal(machineId, LicenseService.NormalizeId(machineId));
            Assert.Equal(machineId, LicenseService.GetMachineId());
            Assert.Equal(report, LicenseService.GetHardwareReport());
            Assert.True(LicenseService.ParseHardwareReport(report).Count >= 2, report);
            Assert.True(LicenseService.HardwareMatches(report, report));
            // The summary is exactly two lines, the machine id and then the report, joined by
            // Environment.NewLine.
            Assert.Equal(new[] { machineId, report }, LicenseService.GetHardwareSummary().Split(new[] { Environment.NewLine }, StringSplitOptions.None));
        }

        /// <summary>
        /// In the messy row, only the first "cpu" survives. The following are dropped: the
        /// surrounding spaces, the empty parts, the four-character disk value, the empty net value,
        /// the nameless entry, "bad" (which has no '='), "CPU", and the later cpu with another
        /// value. Keys keep their input order.
        /// </summary>
        [Theory]
        [InlineData(null, "")]
        [InlineData("", "")]
        [InlineData("cpu=0123456789ABCDEF", "cpu")]
        [InlineData(" cpu=0123456789ABCDEF ;;disk=0123;net=;=0123456789ABCDEF;bad;CPU=0123456789ABCDEF;cpu=FEDCBA9876543210", "cpu")]
        [InlineData("cpu=0123456789ABCDEF;disk=AAAAAAAAAAAAAAAA;net=BBBBBBBBBBBBBBBB", "cpu,disk,net")]
        public void ParseHardwareReport_passes_over_malformed_parts(string report, string names)
        {
            Dictionary<string, string> entries = LicenseService.ParseHardwareReport(report);

            Assert.Equal(names, string.Join(",", entries.Keys));
            if (entries.ContainsKey("cpu"))
                Assert.Equal("0123456789ABCDEF", entries["cpu"]);
        }

        /// <summary>
        /// Normalising trims spaces, removes '-' and ':' and upper-cases the rest; null becomes an
        /// empty string.
        /// </summary>
        [Theory]
        [InlineData(" 0123abcd-4567:89EF ", "0123ABCD456789EF")]
        [InlineData(null, "")]
        public void NormalizeId_gives_the_canonical_form(string id, string expected)
        {
            Assert.Equal(expected, LicenseService.NormalizeId(id));
        }

        /// <summary>
        /// IsValidHash does not normalise: lower-case hex and 31 characters are both refused.
        /// </summary>
        [Theory]
        [InlineData("0123456789ABCDEF0123456789ABCDEF", true)]
        [InlineData("0123456789abcdef0123456789abcdef", false)]
        [InlineData("0123456789ABCDEF0123456789ABCDE", false)]
        [InlineData(null, false)]
        public void IsValidHash_accepts_only_the_device_id_form(string value, bool valid)
        {
            Assert.Equal(valid, LicenseService.IsValidHash(value));
        }

        /// <summary>
        /// Matching needs at least two entries of the proof equal to the current report, in any
        /// order. A single matching entry is not enough. Empty, null and unparsable proofs never
        /// match.
        /// </summary>
        [Theory]
        [InlineData("cpu=1111111111111111;disk=2222222222222222;net=3333333333333333", true)]
        [InlineData("cpu=1111111111111111;disk=2222222222222222;net=FFFFFFFFFFFFFFFF", true)]
        [InlineData("net=3333333333333333;disk=2222222222222222", true)]
        [InlineData("cpu=1111111111111111;disk=EEEEEEEEEEEEEEEE;net=FFFFFFFFFFFFFFFF", false)]
        [InlineData("cpu=1111111111111111", false)]
        [InlineData("", false)]
        [InlineData(null, false)]
        [InlineData("garbage", false)]
        public void HardwareMatches_when_two_entries_of_the_proof_stand_unchanged(string proof, bool matches)
        {
            Assert.Equal(matches, LicenseService.HardwareMatches(proof, "cpu=1111111111111111;disk=2222222222222222;net=3333333333333333"));
        }
    }
}
