namespace Quadessa.PayloadRuntime
{
    /// <summary>
    /// The payload.json manifest of one installed payload version. Read case-insensitively, so the
    /// camelCase JSON names bind without attributes.
    /// </summary>
    internal sealed class PayloadDescriptor
    {
        public string Platform { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        /// <summary>Optional; the runtime treats a missing value as "1.5.0".</summary>
        public string? MinHostVersion { get; set; }
        public string DllFileName { get; set; } = string.Empty;
        /// <summary>Hex SHA-256 of the payload DLL.</summary>
        public string? Sha256 { get; set; }
        /// <summary>Base64 Ed25519 signature over the canonical signing message.</summary>
        public string? Signature { get; set; }
    }
}
