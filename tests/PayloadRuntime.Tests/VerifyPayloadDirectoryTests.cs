/*
 * Checks VerifyPayloadDirectory on one good folder and on folders that each break a single rule,
 * matching the start of the returned error text. The broken rules are platform, minimum host
 * version, a DLL name outside the folder, a changed DLL hash and a foreign signing key.
 */
using System.IO;
using Xunit;

namespace Quadessa.PayloadRuntime.Tests
{
    public class VerifyPayloadDirectoryTests
    {
        private static string Verify(string dir, string platform = "windows", string hostVersion = "1.0.0")
        {
            PayloadRuntimeHost.VerifyPayloadDirectory(dir, platform, hostVersion, out _, out _, out var error, PayloadKit.PublicKey);
            return error;
        }

        [Fact]
        public void AcceptsASignedFolderAndRefusesEachBrokenRule()
        {
            var dir = PayloadKit.WritePayload(PayloadKit.NewTempDir(), "2.0.0", minHostVersion: "1.2.0");
            Assert.True(PayloadRuntimeHost.VerifyPayloadDirectory(dir, "windows", "1.2.0", out var desc, out var dll, out _, PayloadKit.PublicKey));
            Assert.Equal("2.0.0", desc!.Version);
            Assert.Equal(Path.Combine(dir, "App.dll"), dll);

            Assert.StartsWith("Payload platform mismatch", Verify(dir, platform: "linux", hostVersion: "1.2.0"));
            // The folder needs host 1.2.0. 1.1.9 is refused while 1.2.0 passed above, so the
            // minimum is inclusive.
            Assert.StartsWith("Host v1.1.9 is older", Verify(dir, hostVersion: "1.1.9"));

            // The signature covers '../App.dll' as written, so the refusal must come from the
            // name's path, not from the signature.
            var unsafeDir = PayloadKit.WritePayload(PayloadKit.NewTempDir(), "2.0.0", dllFileName: "../App.dll");
            Assert.StartsWith("Unsafe payload dllFileName", Verify(unsafeDir));

            var changedDir = PayloadKit.WritePayload(PayloadKit.NewTempDir(), "2.0.0");
            File.AppendAllText(Path.Combine(changedDir, "App.dll"), "patched");
            // Appending after signing leaves the signature valid, so only the hash comparison can
            // refuse the folder.
            Assert.StartsWith("Payload DLL SHA-256 mismatch", Verify(changedDir));

            var otherKeyDir = PayloadKit.WritePayload(PayloadKit.NewTempDir(), "2.0.0", seed: PayloadKit.OtherSeed);
            Assert.StartsWith("Payload Ed25519 cryptographic signature verification failed", Verify(otherKeyDir));
        }
    }
}
