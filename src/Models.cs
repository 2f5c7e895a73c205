using System.Net.Sockets;

namespace RalriRix;

/// <summary>
/// Loaded from the embedded patch-channel.json; PublicKey is the PEM key that checks every signed
/// listing.
/// </summary>
internal sealed class PatchChannel
{
    public int MinimumFormat { get; set; } = 1;
    public string Url { get; set; } = "";
    public string PublicKey { get; set; } = "";
    public bool ProtectLocalEdits { get; set; }
    /// <summary>
    /// Lower bound on releases accepted even before anything is installed.
    /// </summary>
    public long MinimumRelease { get; set; }
    public string FallbackVersion { get; set; } = "World 1";
    public string FallbackUrl { get; set; } = "";
}

internal sealed record SignedPatch(string Payload, string Signature);
internal sealed record PatchManifest(int Format, long Release, string Version, DateTimeOffset Published, List<PatchFile> Files);
/// <summary>
/// PreviousSha256 lists hashes of earlier released versions, which are replaced without being
/// flagged as local edits.
/// </summary>
internal sealed record PatchFile(string Path, string Sha256, long Size, List<string>? PreviousSha256 = null);
internal sealed record PatchPlan(PatchManifest Manifest, List<PatchChange> Changes, byte[]? SignedEnvelope = null);
internal sealed record PatchChange(PatchFile File, string? OldHash, bool LocalEdit);
internal sealed record PatchProgress(string Text, int Percent);
/// <summary>
/// Files may be null; the record then sets the release floor only.
/// </summary>
internal sealed record InstalledPatch(long Release, string Version, List<PatchFile>? Files = null);
internal sealed record PatchBackup(string Path, string? OldHash, string NewHash, string Backup);
/// <summary>
/// State is "Applying" or "Committed"; this decides whether recovery rolls back or completes.
/// </summary>
internal sealed record PatchJournal(string State, long Release, string Version, List<PatchBackup> Files, List<PatchFile>? VerifiedFiles = null, byte[]? SignedEnvelope = null);
internal sealed record VoiceStatus(string State, string Summary, string? LastApp, string? LastEvent, bool Relevant);
