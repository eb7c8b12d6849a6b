/*
 * Checks how ResolveBestVerifiedPayload picks the version to load. It takes the active version
 * when that verifies and the previous one when it does not. With --reset-payload it installs a
 * supplied baseline archive. With nothing valid and no baseline, it throws. InstallAll installs in
 * the order given, so the last version is active and the one before it is previous. The last test
 * checks which folders PruneOldPayloads keeps.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Quadessa.PayloadRuntime.Tests
{
    public class ResolveBestVerifiedPayloadTests
    {
        // The test assembly is the host here; its version is 1.0.0.
        private static (string DllPath, PayloadDescriptor Payload) Resolve(string root, string[]? args = null, Stream? baseline = null) =>
            PayloadRuntimeHost.ResolveBestVerifiedPayload(typeof(ResolveBestVerifiedPayloadTests).Assembly, "windows", args ?? Array.Empty<string>(), root, baseline, PayloadKit.PublicKey);

        private static string InstallAll(params string[] versions)
        {
            var root = PayloadKit.NewTempDir();
            foreach (var version in versions)
                PayloadKit.Install(PayloadKit.WriteArchive(version), root);
            return root;
        }

        [Fact]
        public void ReturnsTheActiveVersion()
        {
            var root = InstallAll("2.0.0", "2.1.0");

            var (dll, desc) = Resolve(root);

            Assert.Equal("2.1.0", desc.Version);
            Assert.Equal(Path.Combine(root, "2.1.0", "App.dll"), dll);
        }

        [Fact]
        public void RollsBackToThePreviousVersionWhenTheActiveOneFailsVerification()
        {
            var root = InstallAll("2.0.0", "2.1.0");
            // Appending bytes changes the DLL's SHA-256, so 2.1.0 no longer verifies.
            File.AppendAllText(Path.Combine(root, "2.1.0", "App.dll"), "tampered");

            var (_, desc) = Resolve(root);

            Assert.Equal("2.0.0", desc.Version);
            // The rollback also rewrites active.json to point at 2.0.0.
            Assert.Equal("2.0.0", PayloadRuntimeHost.TryReadActivePointer(root)!.Version);
        }

        [Fact]
        public void ResetPayloadDropsActiveJsonAndInstallsTheBaseline()
        {
            var root = InstallAll("2.0.0");
            using var baseline = File.OpenRead(PayloadKit.WriteArchive("1.0.0"));

            var (_, desc) = Resolve(root, new[] { "--reset-payload" }, baseline);

            Assert.Equal("1.0.0", desc.Version);
            // The old pointer was deleted first, so the baseline's pointer has no previous version.
            Assert.Equal("1.0.0", PayloadRuntimeHost.TryReadActivePointer(root)!.Version);
            Assert.Equal(string.Empty, PayloadRuntimeHost.TryReadActivePointer(root)!.PreviousVersion);
            // The reset also removes the folder of the formerly active 2.0.0.
            Assert.False(Directory.Exists(Path.Combine(root, "2.0.0")));
        }

        [Fact]
        public void ThrowsWithNoValidInstallAndNoBaseline()
        {
            var root = InstallAll("2.0.0");
            // Deleting the only version's DLL leaves nothing that verifies, and no baseline stream
            // is passed.
            File.Delete(Path.Combine(root, "2.0.0", "App.dll"));

            Assert.Throws<InvalidOperationException>(() => Resolve(root));
        }

        [Fact]
        public void PruneKeepsActivePreviousBaselineAndFreshStaging()
        {
            var root = PayloadKit.NewTempDir();
            foreach (var name in new[] { "1.0.0", "2.0.0", "2.1.0", "3.0.0", "v2.0", ".staging-fresh" })
                Directory.CreateDirectory(Path.Combine(root, name));

            // Kept versions are passed in loose forms ('v2.0.0', '1.0'), yet the 2.0.0 and 1.0.0
            // folders must survive. v2.0 and 3.0.0 must be removed, and the fresh staging folder
            // stays.
            PayloadRuntimeHost.PruneOldPayloads(root, "2.1.0", "v2.0.0", "1.0");

            Assert.Equal(
                new[] { ".staging-fresh", "1.0.0", "2.0.0", "2.1.0" },
                Directory.GetDirectories(root).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        }
    }
}
