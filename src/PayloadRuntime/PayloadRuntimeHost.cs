/*
 * Keeps a signed plug-in assembly in a per-user folder, picks the newest copy that passes checks
 * at startup, loads it and calls its entry method. Each candidate version directory holds a
 * manifest and one assembly, and is checked in a fixed order: platform, version, minimum host
 * version, file name, SHA-256, an Ed25519 signature over a canonical message and, on Windows, an
 * Authenticode signature with an expected subject. Installs unpack an archive into a staging
 * folder, verify it, move it to a folder named by the normalized version and then rewrite
 * active.json through a temp file. RunHost ties these together: it resolves a payload (active,
 * then previous, then the embedded baseline archive), publishes the chosen paths and versions
 * through AppContext, loads the assembly and invokes it. ResolvePlatformUpdate separately decides
 * between an in-place payload swap and a full installer update, using the same version rules.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace Quadessa.PayloadRuntime
{
    /// <summary>
    /// Platform-agnostic Payload Host Runtime (bootstrap host + verified DLL payload hot-swap).
    ///
    /// Trust and startup semantics:
    ///   - Verified payload directory under <c>{LocalAppData|ApplicationSupport|.local/share}/Quadessa/payload</c>.
    ///   - Manifest (<c>payload.json</c>) carries version, minHostVersion, SHA-256, Ed25519 detached signature (Base64),
    ///     dllFileName, and platform binding. Verification is mandatory before LoadFromAssemblyPath.
    ///   - <c>active.json</c> is the only authoritative pointer for “which version directory to consider” and supports safe rollback.
    ///   - The Ed25519 public key is embedded in the host (cannot be replaced by downloaded content alone).
    /// </summary>
    internal static class PayloadRuntimeHost
    {
        /// <summary>
        /// Raw Ed25519 public key used whenever no override is passed. DecodePublicKey turns it
        /// into the 32 bytes that every signature check compares against.
        /// </summary>
        public const string EmbeddedPayloadPublicKeyBase64 = "VSXWr4WdVYyH6Z/u5/x6IbTboE6hlZoN7uRznj0sHyQ=";
        /// <summary>
        /// Manifest resource name of the baseline archive inside the host assembly.
        /// ResolveBestVerifiedPayload installs it when no installed version verifies.
        /// </summary>
        public const string EmbeddedBaselineResourceName = "Quadessa.Host.BaselinePayload.zip";

        /// <summary>
        /// Platform tags are compared case-insensitively with the manifest's platform field and
        /// also pick the default root folder. Any value other than these three falls to the
        /// Linux-style path.
        /// </summary>
        public const string PlatformWindows = "windows";
        public const string PlatformMacOS = "macos";
        public const string PlatformLinux = "linux";

        /// <summary>
        /// AppContext keys that RunHost fills after a payload is chosen. The loaded payload can
        /// then read the host version, the active payload and the root folder, and
        /// GetCurrentHostVersion and GetDefaultPayloadRoot read these keys back first.
        /// </summary>
        public const string HostVersionDataKey = "Quadessa.Host.Version";
        public const string BundledPayloadVersionDataKey = "Quadessa.Host.BundledPayloadVersion";
        public const string ActivePayloadVersionDataKey = "Quadessa.Payload.ActiveVersion";
        public const string ActivePayloadPathDataKey = "Quadessa.Payload.ActivePath";
        public const string PayloadRootDirDataKey = "Quadessa.Payload.RootDirectory";

        /// <summary>
        /// Reads match JSON property names case-insensitively, so camelCase manifest fields bind to
        /// the descriptor's properties.
        /// </summary>
        private static readonly JsonSerializerOptions JsonReadOpts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        private static readonly JsonSerializerOptions JsonWriteOpts = new JsonSerializerOptions { WriteIndented = true };

        /// <summary>
        /// Sequential layout mirrors the native structure field by field. The order and types must
        /// stay as they are, or WinVerifyTrust reads the wrong offsets.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct; public IntPtr pPolicyCallbackData; public IntPtr pSIPClientData;
            public uint dwUIChoice; public uint fdwRevocationChecks; public uint dwUnionChoice;
            public IntPtr pFile; public uint dwStateAction; public IntPtr hWVTStateData;
            public IntPtr pwszURLReference; public uint dwProvFlags; public uint dwUIContext; public IntPtr pSignatureSettings;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct; public IntPtr pcwszFilePath; public IntPtr hFile; public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Called with the generic verify action GUID from VerifyWindowsAuthenticode. A return of 0
        /// means the file's signature chain was accepted.
        /// </summary>
        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WINTRUST_DATA pWVTData);

        /// <summary>
        /// True only once something has placed a non-blank host version under the AppContext key,
        /// as RunHost does before loading the payload.
        /// </summary>
        public static bool IsHostManagedProcess =>
            !string.IsNullOrWhiteSpace(AppContext.GetData(HostVersionDataKey) as string);

        /// <summary>
        /// A Version without a third part reports Build as -1, and the clamp turns that into 0. For
        /// example, 2.4 becomes "2.4.0". A null Version yields the fallback text unchanged.
        /// </summary>
        public static string GetAssemblyThreePartVersion(Assembly assembly, string fallback = "1.5.0")
        {
            var v = assembly.GetName().Version;
            if (v == null) return fallback;
            return $"{Math.Max(0, v.Major)}.{Math.Max(0, v.Minor)}.{Math.Max(0, v.Build)}";
        }

        public static string GetCurrentHostVersion(Assembly fallbackAssembly)
        {
            // The AppContext value wins, so code running inside a host-managed process sees the
            // version RunHost published, not its own assembly's.
            if (AppContext.GetData(HostVersionDataKey) is string hostVersion && !string.IsNullOrWhiteSpace(hostVersion))
                return NormalizeThreePartVersion(hostVersion);

            try
            {
                var p = Environment.ProcessPath;
                if (!string.IsNullOrWhiteSpace(p) && File.Exists(p))
                {
                    var name = Path.GetFileNameWithoutExtension(p);
                    // The executable's file version is trusted only when its name matches one of
                    // the expected executable names. Any other process falls through to the
                    // assembly version.
                    if (name.StartsWith("Quadessa", StringComparison.OrdinalIgnoreCase) || name.Equals("Desky", StringComparison.OrdinalIgnoreCase))
                    {
                        var info = FileVersionInfo.GetVersionInfo(p);
                        if (!string.IsNullOrWhiteSpace(info.FileVersion)) return NormalizeThreePartVersion(info.FileVersion);
                    }
                }
            }
            catch { }

            return GetAssemblyThreePartVersion(fallbackAssembly, "1.5.0");
        }

        /// <summary>
        /// Never throws and never returns negative parts. Blank or unparsable text gives 0.0.0,
        /// which VerifyPayloadDirectory rejects as a payload version.
        /// </summary>
        public static Version ParseVersionSafe(string? versionStr)
        {
            if (string.IsNullOrWhiteSpace(versionStr)) return new Version(0, 0, 0);
            // TrimStart strips every leading 'v' or 'V', and a dash at index 1 or later cuts off a
            // suffix. For example, "v2.3.1-beta" becomes "2.3.1" and then Version(2,3,1), and
            // "2.3" becomes 2.3.0. A revision part is parsed but dropped.
            var clean = versionStr.Trim().TrimStart('v', 'V');
            var dash = clean.IndexOf('-');
            if (dash > 0) clean = clean.Substring(0, dash);
            if (Version.TryParse(clean, out var v)) return new Version(Math.Max(0, v.Major), Math.Max(0, v.Minor), Math.Max(0, v.Build));
            return new Version(0, 0, 0);
        }

        /// <summary>
        /// Produces the form used for folder names and version comparisons, so "v1.2" and "1.2.0"
        /// both map to the directory "1.2.0".
        /// </summary>
        public static string NormalizeThreePartVersion(string? versionStr)
        {
            var v = ParseVersionSafe(versionStr);
            return $"{v.Major}.{v.Minor}.{v.Build}";
        }

        /// <summary>
        /// Compares only major, minor and build after normalizing. Unparsable input counts as
        /// 0.0.0, so it is older than any real version.
        /// </summary>
        public static int CompareVersions(string v1, string v2) => ParseVersionSafe(v1).CompareTo(ParseVersionSafe(v2));

        public static string GetDefaultPayloadRoot(string platform)
        {
            // A root published through AppContext, set by RunHost, overrides the platform default.
            // The payload and the host then read and write the same folder.
            if (AppContext.GetData(PayloadRootDirDataKey) is string root && !string.IsNullOrWhiteSpace(root)) return root;

            var p = (platform ?? string.Empty).Trim().ToLowerInvariant();
            if (p == PlatformWindows)
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quadessa", "payload");

            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (p == PlatformMacOS) return Path.Combine(home, "Library", "Application Support", "Quadessa", "payload");
            return Path.Combine(home, ".local", "share", "quadessa", "payload");
        }

        /// <summary>
        /// The signer must build exactly this text: a fixed prefix, then platform (lowercased),
        /// version, minimum host version, file name (each trimmed, case kept) and the hash
        /// (uppercased), joined by '|'. Any difference in casing, spacing or field order makes
        /// verification fail.
        /// </summary>
        public static byte[] BuildCanonicalSigningMessage(string platform, string version, string minHostVersion, string dllFileName, string dllSha256Hex)
        {
            var canonical = string.Create(CultureInfo.InvariantCulture, $"quadessa-payload-v1|{(platform ?? string.Empty).Trim().ToLowerInvariant()}|{(version ?? string.Empty).Trim()}|{(minHostVersion ?? string.Empty).Trim()}|{(dllFileName ?? string.Empty).Trim()}|{(dllSha256Hex ?? string.Empty).Trim().ToUpperInvariant()}");
            return Encoding.UTF8.GetBytes(canonical);
        }

        public static byte[] DecodePublicKey(string? base64Override = null)
        {
            // An invalid Base64 string throws a FormatException here, before the length checks
            // below.
            var raw = Convert.FromBase64String(string.IsNullOrWhiteSpace(base64Override) ? EmbeddedPayloadPublicKeyBase64 : base64Override.Trim());
            if (raw.Length == 32) return raw;
            // Longer input keeps only its last 32 bytes. For example, a 44-byte value keeps bytes
            // 12 through 43, so a key wrapped in a fixed-size prefix still yields the raw key.
            // Anything under 32 bytes is rejected.
            if (raw.Length > 32)
            {
                var key = new byte[32];
                Buffer.BlockCopy(raw, raw.Length - 32, key, 0, 32);
                return key;
            }
            throw new InvalidDataException("Invalid Ed25519 payload public key length.");
        }

        public static string ComputeFileSha256Hex(string filePath)
        {
            using var fs = File.OpenRead(filePath);
            // Convert.ToHexString returns uppercase hex. Callers therefore compare hashes
            // case-insensitively, or uppercase them as the canonical message does.
            return Convert.ToHexString(SHA256.HashData(fs));
        }

        /// <summary>
        /// Accepts only a bare name ending in .dll, with no '/', no '\\' and no "..". Names like
        /// "a..b.dll" are refused too, so Path.Combine with the version directory can never leave
        /// that directory.
        /// </summary>
        public static bool IsSafeSimpleFileName(string? fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName)) return false;
            var n = fileName.Trim();
            if (n.Contains('/') || n.Contains('\\') || n.Contains("..", StringComparison.Ordinal)) return false;
            return Path.GetFileName(n) == n && n.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A null override means enforcement is on. Only an explicit false turns the Authenticode
        /// step off.
        /// </summary>
        public static bool ShouldEnforceWindowsAuthenticode(bool? overrideFlag = null) => overrideFlag ?? true;

        /// <summary>
        /// Returns false with a one-line reason on the first failed check. The outputs are set only
        /// when every check passes, so on false the descriptor is null and the path is empty.
        /// Checks run cheapest first, so the file hash and the signature are computed only for a
        /// well-formed manifest.
        /// </summary>
        public static bool VerifyPayloadDirectory(
            string? versionDir,
            string expectedPlatform,
            string currentHostVersion,
            out PayloadDescriptor? descriptor,
            out string dllFullPath,
            out string error,
            byte[]? publicKeyOverride = null,
            bool? enforceAuthenticodeOverride = null)
        {
            descriptor = null;
            dllFullPath = string.Empty;
            error = string.Empty;

            if (string.IsNullOrWhiteSpace(versionDir) || !Directory.Exists(versionDir))
            {
                error = "Payload directory does not exist.";
                return false;
            }

            var metaPath = Path.Combine(versionDir, "payload.json");
            if (!File.Exists(metaPath))
            {
                error = "Missing payload.json metadata.";
                return false;
            }

            PayloadDescriptor? desc;
            try
            {
                var json = File.ReadAllText(metaPath, Encoding.UTF8);
                desc = JsonSerializer.Deserialize<PayloadDescriptor>(json, JsonReadOpts);
            }
            catch (Exception ex)
            {
                error = "Malformed payload.json: " + ex.Message;
                return false;
            }

            if (desc == null)
            {
                error = "Empty payload.json.";
                return false;
            }

            // A null manifest platform never equals the trimmed expected value, so a manifest
            // without a platform is rejected.
            if (!string.Equals(desc.Platform?.Trim(), expectedPlatform.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                error = $"Payload platform mismatch: expected '{expectedPlatform}', got '{desc.Platform}'.";
                return false;
            }

            var descVersion = ParseVersionSafe(desc.Version);
            // Version 0.0.0 is what ParseVersionSafe returns for blank or unreadable text. It is
            // rejected, so every accepted payload has a usable folder name.
            if (descVersion <= new Version(0, 0, 0))
            {
                error = $"Invalid payload version '{desc.Version}'.";
                return false;
            }

            // A missing minimum host version counts as 1.5.0. The same defaulted value is fed into
            // the signed message below, so the signer must have signed "1.5.0" in that case.
            var minHost = string.IsNullOrWhiteSpace(desc.MinHostVersion) ? "1.5.0" : desc.MinHostVersion;
            if (CompareVersions(currentHostVersion, minHost) < 0)
            {
                error = $"Host v{currentHostVersion} is older than required minHostVersion v{minHost}.";
                return false;
            }

            if (!IsSafeSimpleFileName(desc.DllFileName))
            {
                error = $"Unsafe payload dllFileName '{desc.DllFileName}'.";
                return false;
            }

            var dllPath = Path.Combine(versionDir, desc.DllFileName.Trim());
            if (!File.Exists(dllPath))
            {
                error = $"Missing payload assembly '{desc.DllFileName}'.";
                return false;
            }

            // Only the length of 64 hex characters is checked here. Content is checked by
            // comparing with the computed hash just below.
            if (string.IsNullOrWhiteSpace(desc.Sha256) || desc.Sha256.Trim().Length != 64)
            {
                error = "Missing or invalid SHA-256 in payload.json.";
                return false;
            }

            // The signature is checked over the freshly computed hash, not the manifest's text.
            // That ties the signature to the bytes on disk.
            var actualHash = ComputeFileSha256Hex(dllPath);
            if (!string.Equals(actualHash, desc.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                error = $"Payload DLL SHA-256 mismatch (expected {desc.Sha256}, got {actualHash}).";
                return false;
            }

            byte[] sig;
            try
            {
                sig = Convert.FromBase64String((desc.Signature ?? string.Empty).Trim());
            }
            catch
            {
                error = "Malformed Base64 Ed25519 signature in payload.json.";
                return false;
            }

            // An override is used only when it is exactly 32 bytes. Any other length silently
            // falls back to the embedded key.
            var pubKey = publicKeyOverride != null && publicKeyOverride.Length == 32 ? publicKeyOverride : DecodePublicKey();
            var canonical = BuildCanonicalSigningMessage(desc.Platform, desc.Version, minHost, desc.DllFileName, actualHash);
            if (!PayloadEd25519.Verify(canonical, sig, pubKey))
            {
                error = "Payload Ed25519 cryptographic signature verification failed.";
                return false;
            }

            // Authenticode is checked only when the expected platform is Windows and the process
            // really runs on Windows. Elsewhere the Ed25519 signature is the last check.
            if (string.Equals(expectedPlatform, PlatformWindows, StringComparison.OrdinalIgnoreCase) && RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                var enforce = ShouldEnforceWindowsAuthenticode(enforceAuthenticodeOverride);
                if (enforce && !VerifyWindowsAuthenticode(dllPath))
                {
                    error = "Payload DLL failed WelnoLia Corp Windows Authenticode verification.";
                    return false;
                }
            }

            descriptor = desc;
            dllFullPath = dllPath;
            return true;
        }

        /// <summary>
        /// Checks the whole archive's hash first when an expected value is given, then delegates to
        /// InstallPayloadStream. A mismatch throws before anything is unpacked.
        /// </summary>
        public static PayloadDescriptor InstallPayloadArchive(
            string zipArchivePath,
            string expectedPlatform,
            string currentHostVersion,
            string? expectedArchiveSha256 = null,
            string? payloadRootOverride = null,
            byte[]? publicKeyOverride = null,
            bool? enforceAuthenticodeOverride = null)
        {
            if (string.IsNullOrWhiteSpace(zipArchivePath) || !File.Exists(zipArchivePath))
                throw new FileNotFoundException("Payload archive not found.", zipArchivePath);

            if (!string.IsNullOrWhiteSpace(expectedArchiveSha256))
            {
                var got = ComputeFileSha256Hex(zipArchivePath);
                if (!string.Equals(got, expectedArchiveSha256.Trim(), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"Payload archive SHA-256 mismatch (expected {expectedArchiveSha256.Trim()}, got {got}).");
            }

            // The file stream stays open for the whole install. InstallPayloadStream opens the zip
            // with leaveOpen, and this using closes the stream afterwards.
            using var fs = File.OpenRead(zipArchivePath);
            return InstallPayloadStream(fs, expectedPlatform, currentHostVersion, payloadRootOverride, publicKeyOverride, enforceAuthenticodeOverride);
        }

        /// <summary>
        /// Throws on any problem and otherwise returns the verified descriptor, after the version
        /// folder exists and active.json points at it. A staging folder with a random name keeps
        /// concurrent installs from colliding, and a half-unpacked archive never sits in a version
        /// folder.
        /// </summary>
        public static PayloadDescriptor InstallPayloadStream(
            Stream zipStream,
            string expectedPlatform,
            string currentHostVersion,
            string? payloadRootOverride = null,
            byte[]? publicKeyOverride = null,
            bool? enforceAuthenticodeOverride = null)
        {
            var root = string.IsNullOrWhiteSpace(payloadRootOverride) ? GetDefaultPayloadRoot(expectedPlatform) : payloadRootOverride;
            Directory.CreateDirectory(root);

            var staging = Path.Combine(root, $".staging-{Guid.NewGuid():N}");
            Directory.CreateDirectory(staging);

            try
            {
                PayloadDescriptor? payload;
                using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Read, leaveOpen: true))
                {
                    // Entries are matched by full path, so payload.json and the assembly must sit
                    // at the archive root. Backslash separators are normalized first.
                    var payloadEntry = zip.Entries.FirstOrDefault(e => string.Equals(e.FullName.Replace('\\', '/'), "payload.json", StringComparison.OrdinalIgnoreCase))
                        ?? throw new InvalidDataException("Payload archive does not contain payload.json.");

                    var metaOut = Path.Combine(staging, "payload.json");
                    payloadEntry.ExtractToFile(metaOut, overwrite: true);

                    var draft = JsonSerializer.Deserialize<PayloadDescriptor>(File.ReadAllText(metaOut, Encoding.UTF8), JsonReadOpts)
                        ?? throw new InvalidDataException("Invalid payload.json in archive.");

                    // The file name is checked before it is used to pick and extract an entry.
                    // Only the manifest and that one assembly are ever written out, and any other
                    // entries are ignored.
                    if (!IsSafeSimpleFileName(draft.DllFileName))
                        throw new InvalidDataException($"Unsafe dllFileName '{draft.DllFileName}' in payload.json.");

                    var dllName = draft.DllFileName.Trim();
                    var dllEntry = zip.Entries.FirstOrDefault(e => string.Equals(e.FullName.Replace('\\', '/'), dllName, StringComparison.OrdinalIgnoreCase))
                        ?? throw new InvalidDataException($"Payload archive does not contain '{dllName}'.");

                    dllEntry.ExtractToFile(Path.Combine(staging, dllName), overwrite: true);
                }

                // The staging folder goes through the same checks as an installed folder. That
                // includes the host-version requirement, so an archive needing a newer host is
                // refused here.
                if (!VerifyPayloadDirectory(staging, expectedPlatform, currentHostVersion, out payload, out _, out var error, publicKeyOverride, enforceAuthenticodeOverride) || payload == null)
                    throw new InvalidDataException($"Payload verification rejected archive: {error}");

                var normalizedVersion = NormalizeThreePartVersion(payload.Version);
                var finalDir = Path.Combine(root, normalizedVersion);

                // An existing folder for the same version is kept when it still verifies and has
                // the same hash. In that case the staged copy is simply discarded by the finally
                // block.
                if (Directory.Exists(finalDir))
                {
                    if (!VerifyPayloadDirectory(finalDir, expectedPlatform, currentHostVersion, out var existing, out _, out _, publicKeyOverride, enforceAuthenticodeOverride) ||
                        existing == null || !string.Equals(existing.Sha256, payload.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            Directory.Delete(finalDir, true);
                            Directory.Move(staging, finalDir);
                        }
                        catch
                        {
                            foreach (var src in Directory.GetFiles(staging))
                                File.Copy(src, Path.Combine(finalDir, Path.GetFileName(src)), overwrite: true);
                        }
                    }
                }
                else
                {
                    Directory.Move(staging, finalDir);
                }

                // Works out what active.json should keep as the rollback version. For example,
                // with {2.0.0} active, installing 2.1.0 records previous 2.0.0. Reinstalling 2.1.0
                // over {2.1.0, previous 2.0.0} keeps 2.0.0 rather than pointing at itself.
                var prior = TryReadActivePointer(root);
                var previous = prior?.Version;
                if (string.IsNullOrWhiteSpace(previous) || string.Equals(previous, normalizedVersion, StringComparison.OrdinalIgnoreCase))
                    previous = prior?.PreviousVersion ?? string.Empty;

                WriteActivePointerAtomically(root, new ActivePayloadPointer
                {
                    Version = normalizedVersion,
                    PreviousVersion = previous,
                    UpdatedAtUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
                });

                return payload;
            }
            finally
            {
                // After a successful move the staging path no longer exists. This cleanup only
                // matters on failure paths, and its own errors are ignored.
                try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { }
            }
        }

        /// <summary>
        /// Missing, unreadable or malformed pointers all return null. Callers treat that the same
        /// as "no active version".
        /// </summary>
        public static ActivePayloadPointer? TryReadActivePointer(string payloadRoot)
        {
            try
            {
                var ptr = Path.Combine(payloadRoot, "active.json");
                if (!File.Exists(ptr)) return null;
                return JsonSerializer.Deserialize<ActivePayloadPointer>(File.ReadAllText(ptr, Encoding.UTF8), JsonReadOpts);
            }
            catch { return null; }
        }

        public static void WriteActivePointerAtomically(string payloadRoot, ActivePayloadPointer pointer)
        {
            Directory.CreateDirectory(payloadRoot);
            var finalPath = Path.Combine(payloadRoot, "active.json");
            // The temp file is written in the same folder as active.json and then moved over it.
            // Readers therefore find either the old or the new whole file, never a partial write
            // from this method.
            var tmpPath = Path.Combine(payloadRoot, $".active-{Guid.NewGuid():N}.tmp");
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(pointer, JsonWriteOpts) + "\n");
            File.WriteAllBytes(tmpPath, bytes);
            File.Move(tmpPath, finalPath, overwrite: true);
        }

        /// <summary>
        /// Newest-version arbitration at startup: valid installed payloads always win versus embedded baseline when host is current enough.
        /// </summary>
        public static (string DllPath, PayloadDescriptor Payload) ResolveBestVerifiedPayload(
            Assembly hostAssembly,
            string expectedPlatform,
            string[]? args,
            string? payloadRootOverride = null,
            Stream? baselineZipOverride = null,
            byte[]? publicKeyOverride = null,
            bool? enforceAuthenticodeOverride = null)
        {
            // The host version comes from the assembly itself, not AppContext. That value is also
            // the version the embedded baseline is expected to carry, and the pruning below keeps
            // it.
            var hostVer = GetAssemblyThreePartVersion(hostAssembly, "1.5.0");
            var payloadRoot = string.IsNullOrWhiteSpace(payloadRootOverride) ? GetDefaultPayloadRoot(expectedPlatform) : payloadRootOverride;
            Directory.CreateDirectory(payloadRoot);

            var tryActive = true;
            // Either flag deletes active.json and skips both installed candidates, which forces a
            // reinstall of the embedded baseline.
            if (args != null && args.Any(a => string.Equals(a, "--reset-payload", StringComparison.OrdinalIgnoreCase) || string.Equals(a, "--safe-payload", StringComparison.OrdinalIgnoreCase)))
            {
                tryActive = false;
                try
                {
                    var ptr = Path.Combine(payloadRoot, "active.json");
                    if (File.Exists(ptr)) File.Delete(ptr);
                }
                catch { }
            }

            if (tryActive)
            {
                var active = TryReadActivePointer(payloadRoot);
                if (active != null)
                {
                    // An active version older than the host is skipped even if it verifies. For
                    // example, with host 1.6.0 and active 1.5.2, startup goes on to the previous
                    // version or the baseline.
                    if (!string.IsNullOrWhiteSpace(active.Version) && CompareVersions(active.Version, hostVer) >= 0)
                    {
                        var activeDir = Path.Combine(payloadRoot, NormalizeThreePartVersion(active.Version));
                        if (VerifyPayloadDirectory(activeDir, expectedPlatform, hostVer, out var actDesc, out var actDll, out _, publicKeyOverride, enforceAuthenticodeOverride) && actDesc != null)
                        {
                            PruneOldPayloads(payloadRoot, active.Version, active.PreviousVersion, hostVer);
                            return (actDll, actDesc);
                        }
                    }

                    // Rollback: the previous version is used under the same rules. active.json is
                    // rewritten to name it as current, with the host version recorded as its
                    // predecessor.
                    if (!string.IsNullOrWhiteSpace(active.PreviousVersion) && CompareVersions(active.PreviousVersion, hostVer) >= 0)
                    {
                        var prevDir = Path.Combine(payloadRoot, NormalizeThreePartVersion(active.PreviousVersion));
                        if (VerifyPayloadDirectory(prevDir, expectedPlatform, hostVer, out var prevDesc, out var prevDll, out _, publicKeyOverride, enforceAuthenticodeOverride) && prevDesc != null)
                        {
                            WriteActivePointerAtomically(payloadRoot, new ActivePayloadPointer
                            {
                                Version = NormalizeThreePartVersion(prevDesc.Version),
                                PreviousVersion = hostVer,
                                UpdatedAtUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
                            });
                            PruneOldPayloads(payloadRoot, prevDesc.Version, hostVer, hostVer);
                            return (prevDll, prevDesc);
                        }
                    }
                }
            }

            // The using disposes whichever stream is used, including an override passed in by the
            // caller.
            using var baseline = baselineZipOverride ?? hostAssembly.GetManifestResourceStream(EmbeddedBaselineResourceName);
            if (baseline == null)
                throw new InvalidOperationException($"No valid installed payload found in '{payloadRoot}' and host is missing embedded '{EmbeddedBaselineResourceName}'.");

            // Installing the baseline also rewrites active.json to point at it. The version folder
            // is then verified again, and only that result is returned.
            var installed = InstallPayloadStream(baseline, expectedPlatform, hostVer, payloadRoot, publicKeyOverride, enforceAuthenticodeOverride);
            var baseVer = NormalizeThreePartVersion(installed.Version);
            if (!VerifyPayloadDirectory(Path.Combine(payloadRoot, baseVer), expectedPlatform, hostVer, out var baseDesc, out var baseDll, out var baseErr, publicKeyOverride, enforceAuthenticodeOverride) || baseDesc == null)
                throw new InvalidDataException("Embedded baseline payload failed verification: " + baseErr);

            // Keeps the baseline and the host-version folders. The empty previous version adds
            // nothing to the keep set.
            PruneOldPayloads(payloadRoot, baseVer, previousVersion: string.Empty, baselineVersion: hostVer);
            return (baseDll, baseDesc);
        }

        /// <summary>
        /// Best effort: every error is swallowed. Version folders not named by one of the three
        /// normalized versions are deleted, which includes any folder whose name is not a version.
        /// Files such as active.json are left alone.
        /// </summary>
        public static void PruneOldPayloads(string payloadRoot, string activeVersion, string previousVersion, string baselineVersion)
        {
            try
            {
                if (!Directory.Exists(payloadRoot)) return;
                var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (!string.IsNullOrWhiteSpace(activeVersion)) keep.Add(NormalizeThreePartVersion(activeVersion));
                if (!string.IsNullOrWhiteSpace(previousVersion)) keep.Add(NormalizeThreePartVersion(previousVersion));
                if (!string.IsNullOrWhiteSpace(baselineVersion)) keep.Add(NormalizeThreePartVersion(baselineVersion));

                foreach (var dir in Directory.GetDirectories(payloadRoot))
                {
                    var name = Path.GetFileName(dir);
                    if (name.StartsWith(".staging-", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            // Staging folders are removed only after 10 minutes, so one created by
                            // an install that is still running is not deleted under it.
                            if ((DateTime.UtcNow - Directory.GetCreationTimeUtc(dir)).TotalMinutes > 10)
                                Directory.Delete(dir, true);
                        }
                        catch { }
                        continue;
                    }
                    if (!keep.Contains(name))
                    {
                        try { Directory.Delete(dir, true); } catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Order matters here. The payload is resolved first, AppContext data is published before
        /// the assembly loads so its startup code can read it, and only then is the entry method
        /// invoked.
        /// </summary>
        public static int RunHost(Assembly hostAssembly, string expectedPlatform, string entryTypeName, string entryMethodName, string[] args)
        {
            var hostVer = GetAssemblyThreePartVersion(hostAssembly, "1.5.0");
            var root = GetDefaultPayloadRoot(expectedPlatform);
            var (dllPath, desc) = ResolveBestVerifiedPayload(hostAssembly, expectedPlatform, args, root);

            AppContext.SetData(HostVersionDataKey, hostVer);
            // The bundled payload version is recorded as the host version, matching the baseline
            // folder that pruning keeps.
            AppContext.SetData(BundledPayloadVersionDataKey, hostVer);
            AppContext.SetData(ActivePayloadVersionDataKey, NormalizeThreePartVersion(desc.Version));
            AppContext.SetData(ActivePayloadPathDataKey, dllPath);
            AppContext.SetData(PayloadRootDirDataKey, root);

            Assembly payloadAssembly;
            try
            {
                payloadAssembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(dllPath);
            }
            catch
            {
                // If loading fails, resolution runs again as if the reset flag had been passed.
                // That discards active.json and loads the reinstalled baseline, and a second
                // failure propagates.
                var (cleanDll, cleanDesc) = ResolveBestVerifiedPayload(hostAssembly, expectedPlatform, new[] { "--reset-payload" }, root);
                AppContext.SetData(ActivePayloadVersionDataKey, NormalizeThreePartVersion(cleanDesc.Version));
                AppContext.SetData(ActivePayloadPathDataKey, cleanDll);
                payloadAssembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(cleanDll);
            }

            var payloadAsmSimpleName = payloadAssembly.GetName().Name ?? string.Empty;
            // Later requests for the payload's simple name get the assembly already loaded from
            // its version folder, so loading does not depend on the probing paths.
            AssemblyLoadContext.Default.Resolving += (_, requestedName) =>
            {
                if (!string.IsNullOrEmpty(payloadAsmSimpleName) && string.Equals(requestedName.Name, payloadAsmSimpleName, StringComparison.OrdinalIgnoreCase))
                    return payloadAssembly;
                return null;
            };

            var entryType = payloadAssembly.GetType(entryTypeName, throwOnError: true)!;
            // The entry method must be static and take one string[] parameter. Public and
            // non-public methods both qualify.
            var method = entryType.GetMethod(entryMethodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, new[] { typeof(string[]) })
                         ?? throw new MissingMethodException(entryTypeName, entryMethodName);

            var outcome = method.Invoke(null, new object[] { args ?? Array.Empty<string>() });
            // A non-int result, including void, is reported as exit code 0.
            return outcome is int code ? code : 0;
        }

        /// <summary>
        /// Platform-aware update branching: payload hot-swap only when host is managed, the host meets the payload's minHostVersion,
        /// and the remote number is strictly newer. Otherwise fall back to the supplied full installer-or-package metadata.
        /// </summary>
        public static ResolvedUpdatePlan ResolvePlatformUpdate(
            string currentPayloadVersion,
            string currentHostVersion,
            bool isHostManaged,
            string topLevelInstallerVersion,
            string? platformVersionField,
            PayloadManifestEntry? platformPayload,
            string? fallbackReleaseDate,
            string[]? fallbackReleaseNotes)
        {
            // Every version is normalized before comparing, so "v2.1" and "2.1.0" count as equal.
            var cur = NormalizeThreePartVersion(currentPayloadVersion);
            var host = NormalizeThreePartVersion(currentHostVersion);

            if (platformPayload != null && !string.IsNullOrWhiteSpace(platformPayload.Version) && !string.IsNullOrWhiteSpace(platformPayload.Url))
            {
                var nv = NormalizeThreePartVersion(platformPayload.Version);
                var minHost = string.IsNullOrWhiteSpace(platformPayload.MinHostVersion) ? "1.5.0" : NormalizeThreePartVersion(platformPayload.MinHostVersion);
                var newer = CompareVersions(nv, cur) > 0;
                // A swap needs a host-managed process whose host meets the payload's minimum,
                // which defaults to 1.5.0. For example, host 1.6.0, current 2.0.0 and payload
                // 2.1.0 give a hot-swap plan.
                var hostOk = isHostManaged && CompareVersions(host, minHost) >= 0;
                if (newer && hostOk)
                {
                    return new ResolvedUpdatePlan
                    {
                        IsUpdateAvailable = true,
                        UsePayloadHotSwap = true,
                        CurrentVersion = cur,
                        LatestVersion = nv,
                        ReleaseDate = string.IsNullOrWhiteSpace(platformPayload.ReleaseDate) ? (fallbackReleaseDate ?? string.Empty) : platformPayload.ReleaseDate,
                        ReleaseNotes = platformPayload.ReleaseNotes?.Length > 0 ? platformPayload.ReleaseNotes : (fallbackReleaseNotes ?? Array.Empty<string>()),
                        Payload = platformPayload
                    };
                }

                // When a swap is not possible, the newer of the payload and full-installer
                // versions decides whether anything is newer at all. If neither beats the current
                // version, the plan reports no update.
                var full = !string.IsNullOrWhiteSpace(platformVersionField) ? NormalizeThreePartVersion(platformVersionField) : NormalizeThreePartVersion(topLevelInstallerVersion);
                var latest = CompareVersions(nv, full) >= 0 ? nv : full;
                if (CompareVersions(latest, cur) <= 0)
                {
                    return new ResolvedUpdatePlan
                    {
                        IsUpdateAvailable = false,
                        UsePayloadHotSwap = false,
                        CurrentVersion = cur,
                        LatestVersion = latest,
                        ReleaseDate = string.IsNullOrWhiteSpace(platformPayload.ReleaseDate) ? (fallbackReleaseDate ?? string.Empty) : platformPayload.ReleaseDate,
                        ReleaseNotes = platformPayload.ReleaseNotes?.Length > 0 ? platformPayload.ReleaseNotes : (fallbackReleaseNotes ?? Array.Empty<string>())
                    };
                }
            }

            // Reached with no usable payload entry, or when something is newer but a swap is not
            // allowed. Only the full-installer version is compared here. For example, current
            // 2.0.0, an unmanaged host, payload 2.1.0 and installer 2.0.0 end with no update and
            // LatestVersion 2.0.0.
            var fullLatest = !string.IsNullOrWhiteSpace(platformVersionField) ? NormalizeThreePartVersion(platformVersionField) : NormalizeThreePartVersion(topLevelInstallerVersion);
            var fullNewer = CompareVersions(fullLatest, cur) > 0;
            return new ResolvedUpdatePlan
            {
                IsUpdateAvailable = fullNewer,
                UsePayloadHotSwap = false,
                CurrentVersion = cur,
                LatestVersion = fullNewer ? fullLatest : cur,
                ReleaseDate = fallbackReleaseDate ?? string.Empty,
                ReleaseNotes = fallbackReleaseNotes ?? Array.Empty<string>()
            };
        }

        /// <summary>
        /// Returns false off Windows, for a missing file and on any exception. True needs both
        /// WinVerifyTrust success and a signer subject with the expected common name.
        /// </summary>
        public static bool VerifyWindowsAuthenticode(string filePath)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return false;
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return false;

            // Both unmanaged buffers are released in the finally block. fileInfoPtr starts as
            // zero, so a failure before its allocation frees only the path.
            var pathPtr = Marshal.StringToCoTaskMemUni(filePath);
            var fileInfoPtr = IntPtr.Zero;
            try
            {
                var fileInfo = new WINTRUST_FILE_INFO
                {
                    cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
                    pcwszFilePath = pathPtr,
                    hFile = IntPtr.Zero,
                    pgKnownSubject = IntPtr.Zero
                };

                fileInfoPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<WINTRUST_FILE_INFO>());
                Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

                // The values request no UI (2), a file target (1) and no revocation checks (0). A
                // state action of 0 leaves no state handle that would need a closing call.
                var winTrustData = new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                    dwUIChoice = 2,
                    fdwRevocationChecks = 0,
                    dwUnionChoice = 1,
                    pFile = fileInfoPtr,
                    dwStateAction = 0,
                    dwProvFlags = 0x00000080
                };

                // The well-known generic Authenticode verification action. The window handle of -1
                // tells WinVerifyTrust not to show any interface.
                var actionId = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
                var code = WinVerifyTrust(new IntPtr(-1), actionId, ref winTrustData);
                if (code != 0) return false;

                // Called only after the chain was accepted. The subject check then restricts trust
                // to one signer rather than any valid certificate.
                using var cert = X509Certificate.CreateFromSignedFile(filePath);
                return (cert.Subject ?? string.Empty).Contains("CN=WelnoLia Corp", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
            finally
            {
                if (fileInfoPtr != IntPtr.Zero) Marshal.FreeCoTaskMem(fileInfoPtr);
                if (pathPtr != IntPtr.Zero) Marshal.FreeCoTaskMem(pathPtr);
            }
        }
    }
}
