/*
 * Checks the host's use of process-wide AppContext data. RunHost must refuse a payload signed with
 * the test seed, because it takes no key override. Host version and payload root must come from
 * AppContext before the assembly version and the per-platform default folders. Both tests set
 * global keys and clear them in finally blocks, so a failing assert cannot leave them set for
 * later tests.
 */
using System;
using System.IO;
using Xunit;

namespace Quadessa.PayloadRuntime.Tests
{
    /// <summary>The tests that set AppContext data run one at a time, apart from the others.</summary>
    [CollectionDefinition("AppContext", DisableParallelization = true)]
    public class AppContextCollection
    {
    }

    /// <summary>
    /// Joining the non-parallel collection keeps any other test from changing these AppContext keys
    /// while these run.
    /// </summary>
    [Collection("AppContext")]
    public class AppContextTests
    {
        [Fact]
        public void RunHostRefusesAPayloadNotSignedWithTheEmbeddedKey()
        {
            var root = PayloadKit.NewTempDir();
            // minHostVersion 1.0.0 is met by the test assembly, the host here; only the key refuses it.
            PayloadKit.Install(PayloadKit.WriteArchive("1.0.0"), root);
            AppContext.SetData(PayloadRuntimeHost.PayloadRootDirDataKey, root);
            try
            {
                // With no publicKeyOverride, the payload signed by PayloadKit fails verification,
                // so no installed version is usable.
                var ex = Assert.Throws<InvalidOperationException>(() =>
                    PayloadRuntimeHost.RunHost(typeof(AppContextTests).Assembly, "windows", "Desky.PayloadEntry", "Run", Array.Empty<string>()));
                Assert.Contains("No valid installed payload found in '" + root + "'", ex.Message, StringComparison.Ordinal);
                // A failed start must leave the active payload path key unset.
                Assert.Null(AppContext.GetData(PayloadRuntimeHost.ActivePayloadPathDataKey));
            }
            finally
            {
                AppContext.SetData(PayloadRuntimeHost.PayloadRootDirDataKey, null);
            }
        }

        [Fact]
        public void HostVersionAndPayloadRootFollowAppContextFirst()
        {
            AppContext.SetData(PayloadRuntimeHost.HostVersionDataKey, "v2.3.4-beta");
            AppContext.SetData(PayloadRuntimeHost.PayloadRootDirDataKey, "/custom/root");
            try
            {
                // The AppContext value wins over the assembly's 1.0.0, and 'v2.3.4-beta' comes
                // back as 2.3.4, with the leading v and the suffix dropped.
                Assert.Equal("2.3.4", PayloadRuntimeHost.GetCurrentHostVersion(typeof(AppContextTests).Assembly));
                Assert.True(PayloadRuntimeHost.IsHostManagedProcess);
                Assert.Equal("/custom/root", PayloadRuntimeHost.GetDefaultPayloadRoot("macos"));
            }
            finally
            {
                AppContext.SetData(PayloadRuntimeHost.HostVersionDataKey, null);
                AppContext.SetData(PayloadRuntimeHost.PayloadRootDirDataKey, null);
            }

            // Once the keys are cleared, the version falls back to the test assembly's own 1.0.0.
            Assert.Equal("1.0.0", PayloadRuntimeHost.GetCurrentHostVersion(typeof(AppContextTests).Assembly));
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // ' Windows ' is expected to be trimmed and matched case-insensitively.
            Assert.Equal(Path.Combine(local, "Quadessa", "payload"), PayloadRuntimeHost.GetDefaultPayloadRoot(" Windows "));
            Assert.Equal(Path.Combine(home, "Library", "Application Support", "Quadessa", "payload"), PayloadRuntimeHost.GetDefaultPayloadRoot("macos"));
            Assert.Equal(Path.Combine(home, ".local", "share", "quadessa", "payload"), PayloadRuntimeHost.GetDefaultPayloadRoot("linux"));
        }
    }
}
