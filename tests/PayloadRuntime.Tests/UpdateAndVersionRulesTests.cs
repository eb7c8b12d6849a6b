/*
 * Checks ResolvePlatformUpdate's choice between a payload hot-swap, a full installer and no
 * update. Also checks the version parsing, version comparison and public key decoding helpers.
 */
using System;
using Xunit;

namespace Quadessa.PayloadRuntime.Tests
{
    public class UpdateAndVersionRulesTests
    {
        /// <summary>
        /// Every plan gets the same version arguments ('2.0.0', '1.5.0') and a 2.1.0 payload. Only
        /// host management, the installer version and the payload's minimum host vary.
        /// </summary>
        private static ResolvedUpdatePlan Plan(bool isHostManaged, string installerVersion, string payloadMinHost = "1.5.0") =>
            PayloadRuntimeHost.ResolvePlatformUpdate(
                "2.0.0", "1.5.0", isHostManaged, installerVersion, null,
                new PayloadManifestEntry { Version = "2.1.0", Url = "https://example.invalid/payload.zip", MinHostVersion = payloadMinHost },
                "2026-12-01", new[] { "notes" });

        [Fact]
        public void PlansHotSwapFullInstallerOrNothing()
        {
            var hotSwap = Plan(isHostManaged: true, installerVersion: "2.0.0");
            Assert.True(hotSwap.IsUpdateAvailable && hotSwap.UsePayloadHotSwap);
            Assert.Equal("2.1.0", hotSwap.LatestVersion);
            Assert.NotNull(hotSwap.Payload);

            // The host is too old for the payload, but a newer installer exists.
            var full = Plan(isHostManaged: true, installerVersion: "3.0.0", payloadMinHost: "1.6.0");
            Assert.True(full.IsUpdateAvailable);
            Assert.False(full.UsePayloadHotSwap);
            // When the plan falls back to the full installer, LatestVersion is the installer's
            // 3.0.0, not the payload's 2.1.0.
            Assert.Equal("3.0.0", full.LatestVersion);

            // An unmanaged host can't hot-swap, and the installer is not newer.
            var none = Plan(isHostManaged: false, installerVersion: "2.0.0");
            Assert.False(none.IsUpdateAvailable);
            // With no update, LatestVersion still reports the installer's 2.0.0.
            Assert.Equal("2.0.0", none.LatestVersion);
        }

        [Fact]
        public void ParsesComparesVersionsAndDecodesKeys()
        {
            Assert.Equal(new Version(2, 3, 4), PayloadRuntimeHost.ParseVersionSafe("v2.3.4-beta"));
            Assert.Equal(new Version(2, 3, 0), PayloadRuntimeHost.ParseVersionSafe("2.3"));
            // Unparsable text yields 0.0.0 instead of throwing.
            Assert.Equal(new Version(0, 0, 0), PayloadRuntimeHost.ParseVersionSafe("junk"));
            Assert.Equal(0, PayloadRuntimeHost.CompareVersions("2.3", "v2.3.0"));
            // Parts compare as numbers, so 10 beats 9, which an ordinal string comparison would
            // not give.
            Assert.True(PayloadRuntimeHost.CompareVersions("2.10.0", "2.9.9") > 0);

            // A 44-byte SubjectPublicKeyInfo keeps its last 32 bytes, the raw key.
            var spki = Convert.FromHexString("302a300506032b65700321003d4017c3e843895a92b70aa74d1b7ebc9c982ccf2ec4968cc0cd55f12af4660c");
            // 44 - 12 = 32, so the slice keeps exactly the raw key bytes.
            Assert.Equal(spki[12..], PayloadRuntimeHost.DecodePublicKey(Convert.ToBase64String(spki)));
        }
    }
}
