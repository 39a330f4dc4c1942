using System;
using System.Globalization;
using System.IO;
using Xunit;

// The licensing keeps its state in statics and files, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ASPSessions.Tests
{
    /// <summary>
    /// Every test works in English and keeps its files out of the real user folders: under Mono,
    /// ApplicationData is $XDG_CONFIG_HOME.
    /// </summary>
    public abstract class TestSetup
    {
        protected static readonly string Root = Path.Combine(Path.GetTempPath(), "aspsessions-tests-" + Guid.NewGuid().ToString("N"));

        static TestSetup()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo("en-US");
        }

        protected TestSetup()
        {
            CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");
        }
    }
}
