/*
 * Immutable records passed between the patch service's steps: the signed envelope and its file
 * entries, the planned changes a check produces, the installed-release record, and the journal of
 * per-file backups that lets an interrupted install be finished or rolled back.
 */
namespace RalriRix;

internal sealed record SignedPatch(string Payload, string Signature);
internal sealed record PatchFile(string Path, string Sha256, long Size, List<string>? PreviousSha256 = null);
internal sealed record PatchPlan(PatchManifest Manifest, List<PatchChange> Changes, byte[]? SignedEnvelope = null);
internal sealed record PatchChange(PatchFile File, string? OldHash, bool LocalEdit);
internal sealed record InstalledPatch(long Release, string Version, List<PatchFile>? Files = null);
internal sealed record PatchBackup(string Path, string? OldHash, string NewHash, string Backup);
internal sealed record PatchJournal(string State, long Release, string Version, List<PatchBackup> Files, List<PatchFile>? VerifiedFiles = null, byte[]? SignedEnvelope = null);
internal sealed record VoiceStatus(string State, string Summary, string? LastApp, string? LastEvent, bool Relevant);
