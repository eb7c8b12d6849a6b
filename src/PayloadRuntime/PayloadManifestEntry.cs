namespace Quadessa.PayloadRuntime
{
    /// <summary>
    /// One platform's payload entry of the update manifest. Every member may be absent, so each is
    /// nullable and checked where it is read.
    /// </summary>
    internal sealed class PayloadManifestEntry
    {
        public string? Version { get; set; }
        public string? Url { get; set; }
        public string? MinHostVersion { get; set; }
        public string? ReleaseDate { get; set; }
        public string[]? ReleaseNotes { get; set; }
    }
}
