using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;

namespace Quadessa.PayloadRuntime.Tests
{
    /// <summary>
    /// Builds signed payload folders and archives in a temp folder, signed with a test seed whose
    /// public key the tests pass through the code's publicKeyOverride parameters.
    /// </summary>
    internal static class PayloadKit
    {
        public static readonly byte[] Seed = new byte[32];
        public static readonly byte[] OtherSeed = Enumerable.Repeat((byte)7, 32).ToArray();
        public static readonly byte[] PublicKey = PayloadEd25519.GetPublicKey(Seed);

        public static string NewTempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "payload-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Writes App.dll (any bytes) and a payload.json signed over the canonical message.</summary>
        public static string WritePayload(string dir, string version, string minHostVersion = "1.0.0", byte[]? seed = null, string dllFileName = "App.dll")
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "App.dll"), "payload " + version);
            var sha = PayloadRuntimeHost.ComputeFileSha256Hex(Path.Combine(dir, "App.dll"));
            var message = PayloadRuntimeHost.BuildCanonicalSigningMessage("windows", version, minHostVersion, dllFileName, sha);
            var manifest = new
            {
                platform = "windows",
                version,
                minHostVersion,
                dllFileName,
                sha256 = sha,
                signature = Convert.ToBase64String(PayloadEd25519.Sign(message, seed ?? Seed))
            };
            File.WriteAllText(Path.Combine(dir, "payload.json"), JsonSerializer.Serialize(manifest));
            return dir;
        }

        /// <summary>Zips a signed payload folder with its files at the archive's root.</summary>
        public static string WriteArchive(string version, byte[]? seed = null)
        {
            var source = WritePayload(NewTempDir(), version, seed: seed);
            var zip = Path.Combine(NewTempDir(), version + ".zip");
            ZipFile.CreateFromDirectory(source, zip);
            return zip;
        }

        /// <summary>Installs an archive for windows as a 1.0.0 host, checked with the test key.</summary>
        public static void Install(string zip, string root, string? expectedSha = null) =>
            PayloadRuntimeHost.InstallPayloadArchive(zip, "windows", "1.0.0", expectedSha, root, PublicKey);
    }
}
