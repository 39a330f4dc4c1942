/*
 * Tests OnlineLease, the client for key activation, against LeaseServer.Program. That server
 * listens on a loopback port named through the ASPSESSIONS_LEASE_SERVER environment variable and
 * refuses every request with RefusalMessage. Activate returns an "in progress" message at once and
 * puts the server's answer into LastMessage later, so the helper polls for it. The tests also
 * check key format and normalisation, key masking, and removal of the stored key and lease file,
 * including a lease file that cannot be deleted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using App.Activation;
using Xunit;

namespace ASPSessions.Tests
{
    public class OnlineLeaseTests : TestSetup
    {
        private const string Key = "ASP-ABCDE-FGHJK-MNPQR-STVWX";

        /// <summary>
        /// Starts the stand-in license server on a free loopback port, points the client at it and
        /// activates the key; returns once the server's refusal has arrived.
        /// </summary>
        private static void ActivateAgainstStandIn()
        {
            // Port 0 lets the system pick a free port, which is read and released so the lease
            // server can bind to it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            HttpListener server = LeaseServer.Program.Start(port);
            try
            {
                // The variable is set before Activate so that the request goes to this server.
                Environment.SetEnvironmentVariable("ASPSESSIONS_LEASE_SERVER", "http://127.0.0.1:" + port);
                // The lower-case key is accepted, since keys are normalised before the check.
                Assert.Equal("Online activation in progress …", OnlineLease.Activate(Key.ToLowerInvariant()));
                Stopwatch waited = Stopwatch.StartNew();
                // The loop polls every 50 ms for up to 30 seconds. If the refusal never arrives,
                // the loop simply ends, and the caller's assertions then fail.
                while (OnlineLease.LastMessage != LeaseServer.Program.RefusalMessage && waited.Elapsed < TimeSpan.FromSeconds(30))
                    Thread.Sleep(50);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void Activate_stores_the_key_reaches_the_server_and_reports_its_refusal()
        {
            ActivateAgainstStandIn();

            Assert.Equal(LeaseServer.Program.RefusalMessage, OnlineLease.LastMessage);
            Assert.True(OnlineLease.LastWasError);
            Assert.True(OnlineLease.HasKey);
            // The mask keeps the prefix and the last group and hides the three middle groups.
            Assert.Equal("ASP-•••••-•••••-•••••-STVWX", OnlineLease.MaskedKey);
        }

        [Fact]
        public void Activate_refuses_a_malformed_key()
        {
            // This key differs from the valid one only in its last character, and that alone makes
            // it invalid.
            string message = OnlineLease.Activate("ASP-ABCDE-FGHJK-MNPQR-STVWU");

            Assert.Equal("Invalid license key. Format: ASP-XXXXX-XXXXX-XXXXX-XXXXX", message);
            Assert.Equal(message, OnlineLease.LastMessage);
            Assert.True(OnlineLease.LastWasError);
        }

        [Fact]
        public void RemoveOnlineLicense_drops_the_stored_key_and_lease()
        {
            ActivateAgainstStandIn();
            // A fake lease file sits beside the stored key, so removal must clear both.
            File.WriteAllBytes(LicensePaths.LeaseLicense, new byte[100]);

            OnlineLease.RemoveOnlineLicense();

            Assert.False(OnlineLease.HasKey);
            Assert.False(File.Exists(LicensePaths.LeaseLicense));
            Assert.Equal("Online license removed from this computer.", OnlineLease.LastMessage);
            Assert.False(OnlineLease.LastWasError);
        }

        [Fact]
        public void RemoveOnlineLicense_reports_a_lease_it_could_not_delete()
        {
            Directory.CreateDirectory(LicensePaths.SharedDirectory);
            File.WriteAllBytes(LicensePaths.LeaseLicense, new byte[100]);
            // An immutable file cannot be deleted, not even by root; without chattr the case cannot be built.
            if (Chattr("+i") != 0)
            {
                File.Delete(LicensePaths.LeaseLicense);
                return;
            }
            try
            {
                OnlineLease.RemoveOnlineLicense();
                Assert.True(File.Exists(LicensePaths.LeaseLicense));
            }
            finally
            {
                // The flag must be cleared first, or the cleanup delete would fail as well.
                Chattr("-i");
                File.Delete(LicensePaths.LeaseLicense);
            }

            Assert.StartsWith("Could not remove the online license: ", OnlineLease.LastMessage);
            Assert.True(OnlineLease.LastWasError);
        }

        /// <summary>
        /// Returns chattr's exit code, or -1 when the process cannot be started at all.
        /// </summary>
        private static int Chattr(string flag)
        {
            try
            {
                using (Process process = Process.Start(new ProcessStartInfo("chattr", flag + " \"" + LicensePaths.LeaseLicense + "\"") { UseShellExecute = false }))
                {
                    process.WaitForExit();
                    return process.ExitCode;
                }
            }
            catch (Exception)
            {
                return -1;
            }
        }

        [Theory]
        [InlineData("asp-abcde-fghjk-mnpqr-stvwx", "ASPABCDEFGHJKMNPQRSTVWX", true)]
        [InlineData("ABCDE FGHJK MNPQR STVWX", "ASPABCDEFGHJKMNPQRSTVWX", true)]
        [InlineData("ASP-OIL00-FGHJK-MNPQR-STVWX", "ASP01100FGHJKMNPQRSTVWX", true)]
        [InlineData("ASP-ABCDE-FGHJK-MNPQR-STVWU", "ASPABCDEFGHJKMNPQRSTVWU", false)]
        [InlineData("ABCDE-FGHJK", "ABCDEFGHJK", false)]
        [InlineData(null, "", false)]
        public void Keys_are_normalised_before_they_are_checked(string key, string normalized, bool valid)
        {
            Assert.Equal(normalized, OnlineLease.NormalizeKey(key));
            Assert.Equal(valid, OnlineLease.IsValidKey(key));
        }
    }
}
