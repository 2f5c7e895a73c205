namespace RalriRix;

// Records used by the built-in patcher: the manifest, the channel and progress. Its files, the
// signed envelope, planned changes and backups are in Models.cs.
/// <summary>
/// Release is a number compared against the channel's MinimumRelease, while Version is a separate
/// string field.
/// </summary>
internal record PatchManifest(int Format, long Release, string Version, List<PatchFile> Files);
/// <summary>
/// MinimumFormat defaults to 1 and ProtectLocalEdits to false when a channel gives only address,
/// key and minimum release.
/// </summary>
internal record PatchChannel(string Url, string PublicKey, long MinimumRelease, int MinimumFormat = 1, bool ProtectLocalEdits = false);
internal record PatchProgress(string Message, int Percent);
