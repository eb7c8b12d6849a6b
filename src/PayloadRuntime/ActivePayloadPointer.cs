namespace Quadessa.PayloadRuntime
{
    /// <summary>
    /// active.json: which version directory the host considers first, and the one to roll back to.
    /// </summary>
    internal sealed class ActivePayloadPointer
    {
        public string Version { get; set; } = string.Empty;
        public string PreviousVersion { get; set; } = string.Empty;
        /// <summary>Round-trip ("O") UTC time of the last write.</summary>
        public string UpdatedAtUtc { get; set; } = string.Empty;
    }
}
