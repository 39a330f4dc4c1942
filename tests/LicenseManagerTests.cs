/*
 * Tests the static LicenseManager and the ClockGuard. Refresh runs against the test assembly,
 * which carries no vendor signature, so the outcome depends only on the ".integrity" file that the
 * test writes or deletes. ImportLicense must fail on the same assembly check before it stores
 * anything. ClockGuard keeps the highest time it has seen in a state file and refuses a clock set
 * back too far against it. An unreadable state file is rewritten rather than left to block.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using App.Activation;
using Xunit;

namespace ASPSessions.Tests
{
    public class LicenseManagerTests : TestSetup
    {
        [Fact]
        public void Refresh_without_a_vendor_signed_assembly_allows_nothing_and_reports_each_change()
        {
            // The tested assembly carries no trailer, so its signature is read from "<dll>.integrity".
            string integrity = typeof(LicenseManager).Assembly.Location + ".integrity";
            // Changed is static, so the handler is removed in finally; otherwise it would keep
            // counting during later tests.
            int changes = 0;
            Action handler = () => changes++;
            LicenseManager.Changed += handler;
            try
            {
                File.WriteAllBytes(integrity, new byte[10]);
                LicenseManager.Refresh();
                Assert.StartsWith("License check failed: Invalid signed package.", LicenseManager.StatusMessage);
                File.Delete(integrity);
                LicenseManager.Refresh();
                // There are three refreshes but only two distinct outcomes, a bad file and then a
                // missing file twice, and exactly two Changed events are expected.
                LicenseManager.Refresh();
            }
            finally
            {
                LicenseManager.Changed -= handler;
                // The file is deleted again in finally, so a failed assertion cannot leave it
                // behind for other tests that load this assembly.
                File.Delete(integrity);
            }

            Assert.Equal(2, changes);
            Assert.False(LicenseManager.AllowRun);
            Assert.False(LicenseManager.Current.IsValid);
            Assert.Null(LicenseManager.TrialUntilUtc);
            Assert.StartsWith("License check failed: ", LicenseManager.StatusMessage);
        }

        [Fact]
        public void ImportLicense_checks_the_assembly_first_and_stores_nothing_when_it_fails()
        {
            string file = Path.Combine(Root, "import.lic");
            File.WriteAllBytes(file, new byte[64]);

            // The FileNotFoundException comes from the missing integrity file, not from the
            // 64-byte license, and the shared license path stays empty.
            Assert.Throws<FileNotFoundException>(() => LicenseManager.ImportLicense(file));
            Assert.False(File.Exists(LicensePaths.SharedLicense));
        }

        [Fact]
        public void ClockGuard_refuses_a_clock_set_back_against_the_highest_time_kept_on_disk()
        {
            // The "clock" folder does not exist yet, so the first CheckClock must create it to
            // store the time.
            string state = Path.Combine(Root, "clock", "state.dat");
            DateTime later = DateTime.UtcNow.AddHours(1);
            new ClockGuard(state).CheckClock(later);

            // A new guard, as in a new process, knows the stored time only from the file.
            ClockGuard guard = new ClockGuard(state);
            guard.CheckClock(later.AddMinutes(-4));
            // Four minutes back is tolerated and six is refused, so the allowed step back lies
            // between the two.
            Assert.Throws<CryptographicException>(() => guard.CheckClock(later.AddMinutes(-6)));
            // A guard with no state file of its own still refuses a time six minutes behind the
            // real clock.
            Assert.Throws<CryptographicException>(() => new ClockGuard(Path.Combine(Root, "clock", "other.dat")).CheckClock(DateTime.UtcNow.AddMinutes(-6)));
        }

        [Fact]
        public void ClockGuard_deletes_an_unreadable_state_file_instead_of_blocking()
        {
            string state = Path.Combine(Root, "clock", "broken.dat");
            Directory.CreateDirectory(Path.GetDirectoryName(state));
            File.WriteAllBytes(state, new byte[] { 1, 2, 3 });

            new ClockGuard(state).CheckClock(DateTime.UtcNow);

            Assert.True(File.Exists(state));
            // The three broken bytes are replaced by readable state rather than left in place or
            // raised as an error.
            Assert.NotEqual(new byte[] { 1, 2, 3 }, File.ReadAllBytes(state));
        }
    }
}
