/*
 * Checks InstallPayloadArchive through PayloadKit. Each install unpacks into a folder named for
 * its version and points active.json at it, keeping the former active version as the previous one.
 * An archive refused for its hash or signature must leave the folders and active.json unchanged.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Quadessa.PayloadRuntime.Tests
{
    public class InstallPayloadArchiveTests
    {
        /// <summary>
        /// Joins the root's sorted entry names with the active.json text. Any added, removed or
        /// repointed entry changes the string.
        /// </summary>
        private static string Snapshot(string root) =>
            string.Join("|", Directory.GetFileSystemEntries(root).Select(Path.GetFileName).Order()) + File.ReadAllText(Path.Combine(root, "active.json"));

        [Fact]
        public void InstallsVersionsAndKeepsTheFirstAsPrevious()
        {
            var root = PayloadKit.NewTempDir();

            PayloadKit.Install(PayloadKit.WriteArchive("2.0.0"), root);
            Assert.True(File.Exists(Path.Combine(root, "2.0.0", "App.dll")));
            Assert.Equal("2.0.0", PayloadRuntimeHost.TryReadActivePointer(root)!.Version);

            PayloadKit.Install(PayloadKit.WriteArchive("2.1.0"), root);
            var active = PayloadRuntimeHost.TryReadActivePointer(root)!;
            Assert.Equal("2.1.0", active.Version);
            Assert.Equal("2.0.0", active.PreviousVersion);
        }

        [Fact]
        public void RejectedArchivesLeaveTheInstalledStateAsItWas()
        {
            var root = PayloadKit.NewTempDir();
            PayloadKit.Install(PayloadKit.WriteArchive("2.0.0"), root);
            var before = Snapshot(root);

            // An expected hash that differs from the archive's hash makes the install throw.
            Assert.Throws<InvalidDataException>(() => PayloadKit.Install(PayloadKit.WriteArchive("2.1.0"), root, expectedSha: new string('0', 64)));
            // 2.2.0 is signed with OtherSeed, but the install checks it against
            // PayloadKit.PublicKey, so the signature check refuses it.
            var ex = Assert.Throws<InvalidDataException>(() => PayloadKit.Install(PayloadKit.WriteArchive("2.2.0", PayloadKit.OtherSeed), root));
            Assert.Contains("signature verification failed", ex.Message, StringComparison.Ordinal);

            Assert.Equal(before, Snapshot(root));
        }
    }
}
