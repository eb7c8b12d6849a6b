namespace Quadessa.PayloadRuntime
{
    /// <summary>
    /// The outcome of update planning: whether an update exists, and whether it is a payload
    /// hot-swap or a full installer.
    /// </summary>
    internal sealed class ResolvedUpdatePlan
    {
        public bool IsUpdateAvailable { get; set; }
        public bool UsePayloadHotSwap { get; set; }
        public string CurrentVersion { get; set; } = string.Empty;
        public string LatestVersion { get; set; } = string.Empty;
        public string ReleaseDate { get; set; } = string.Empty;
        public string[] ReleaseNotes { get; set; } = System.Array.Empty<string>();
        /// <summary>The payload to download; set only for a hot-swap plan.</summary>
        public PayloadManifestEntry? Payload { get; set; }
    }
}
