/*
 * Downloads a signed release manifest, checks it against the channel's RSA public key and a path
 * allow-list, and brings files under the game folder into line with it. Check hashes every listed
 * file and returns the ones that differ. Install rechecks those files, downloads content-addressed
 * objects into a work folder, backs up the current files, writes an Applying journal, replaces the
 * files one by one, verifies the whole release and then commits. An exclusive lock file in the
 * work folder serialises checks, installs, recovery and play leases across launcher instances.
 * While a journal exists, play is blocked until RecoverCore either finishes a committed install or
 * rolls an applying one back from its backups.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RalriRix;

/// <summary>Installs only vendor-signed game data below the selected legacy folder.</summary>
internal sealed class PatchService : IDisposable
{
    /// <summary>
    /// Shared by manifests, the installed record and the journal. Case-insensitive property names
    /// let manifest keys match the records whatever their casing, and indented output keeps the
    /// stored files readable.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Top-level folders whose files may be updated, as long as the extension and name filters in
    /// Allowed also pass.
    /// </summary>
    internal static readonly HashSet<string> AssetFolders = new(StringComparer.OrdinalIgnoreCase) { "Characters", "Characters_New", "Effect", "Interface", "Localization", "Ride", "Pet", "Monster", "Map", "Coll", "GatheringArea", "Fonts", "Sound" };
    /// <summary>
    /// The only names Allowed accepts at the game root; any other single-segment path is refused.
    /// </summary>
    internal static readonly HashSet<string> CoreFiles = new(StringComparer.OrdinalIgnoreCase) { "GodsWar.exe", "GodsWar.dat", "AudioSys.dll", "Net.dll", "FB.dll", "clinkAPI.dll", "KMMonitor.dll", "msvcr80.dll", "Microsoft.VC80.CRT.manifest", "gpu_vs_sm.code", "CrimsonSmoke.gwo", "VioletVortex.gwo", "WeaponEnergy.gwo", "Rank10SpikeMask.gwo" };
    /// <summary>
    /// A path missing from the chosen table is approved, and a listed path must carry exactly the
    /// pinned digest. Releases at or above the threshold use World1VoiceTrustHashes and lower ones
    /// use PublicTrustHashes, so the same listed file needs different digests on either side of it.
    /// </summary>
    internal static bool ApprovedVoiceTrust(string path, string digest, long release) => !(release >= 2026112902L ? World1VoiceTrustHashes : PublicTrustHashes).TryGetValue(path, out var approved) || digest == approved;
    /// <summary>
    /// Accepts exactly 64 lowercase hex characters, the same form FileHash produces, so digests can
    /// be compared with plain string equality; uppercase digests are rejected.
    /// </summary>
    internal static readonly Regex Digest = new("^[a-f0-9]{64}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Extensions allowed for files inside AssetFolders. Allowed also refuses names that carry
    /// backup-like or executable markers.
    /// </summary>
    private static readonly HashSet<string> AssetExtensions = new(StringComparer.OrdinalIgnoreCase) { ".gwo", ".jcs", ".gwm", ".dat", ".ini", ".xml", ".lua", ".txt", ".ico", ".water", ".hmp", ".texture", ".effect", ".tgwo", ".ttf", ".wav", ".png", ".jpg", ".jpeg", ".dds", ".tga", ".bmp" };
    /// <summary>
    /// Loaded from an embedded resource on first use. It throws unless the list has exactly 305
    /// entries with no case-insensitive duplicates, so a malformed resource makes Allowed throw
    /// instead of admitting paths.
    /// </summary>
    private static readonly Lazy<HashSet<string>> PublicVoicePaths = new(() =>
    {
        using var stream = Resources.Open("voice-public-paths.json");
        var paths = JsonSerializer.Deserialize<VoicePaths>(stream, Json)?.Paths ?? throw new InvalidDataException("Missing public voice path contract.");
        if (paths.Count != 305 || paths.Distinct(StringComparer.OrdinalIgnoreCase).Count() != paths.Count) throw new InvalidDataException("Invalid public voice path contract.");
        return new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
    });
    /// <summary>
    /// Pinned digests that ApprovedVoiceTrust applies to releases below the threshold.
    /// </summary>
    internal static readonly Dictionary<string, string> PublicTrustHashes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["GalnolioVoice/FirstRun/GalnolioPublicVoiceTrust.sqlite3"] = "96e41b041b1767e9f7ccc3ba3090e68da28d810480038c149f47330470d65fee",
        ["GalnolioVoice/FirstRun/galnolio-voice-server-public.der"] = "eeb0d02e8c484ce0b303e6a93d4d45d7eef611507d87b7127240813e6f20928c"
    };
    /// <summary>
    /// Used instead of PublicTrustHashes from the threshold release upward.
    /// </summary>
    private static readonly Dictionary<string, string> World1VoiceTrustHashes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["GalnolioVoice/FirstRun/GalnolioPublicVoiceTrust.sqlite3"] = "cc9465a455c907f36f4c6652913474cbca5be0081cb92248a02bf6b60e25fc60",
        ["GalnolioVoice/FirstRun/galnolio-voice-server-public.der"] = "c13c9beac6846ff66a006ea2942fe748ac99624afe54cef2dc4e406bc11128e5"
    };
    /// <summary>
    /// Each of these must be in the trusted release before play. VerifyForPlay and
    /// HasAuthenticatedGameFolder check membership, and CriticalForPlay always includes them in
    /// hashing.
    /// </summary>
    internal static readonly string[] RequiredPlayFiles = ["GodsWar.exe", "GodsWar.dat", "FB.dll", "Net.dll", "Localization/en_us/Settings/Sys/Magic.ini", "Localization/en_us/Settings/Sys/ItemBaseAttribute.xml", "Characters/base/male.jcs", "Characters/base/female.jcs", "Characters_New/base/male.jcs", "Characters_New/base/female.jcs"];

    private sealed record VoicePaths(List<string> Paths);

    /// <summary>
    /// Absolute game folder; every manifest path resolves beneath it through Safe.
    /// </summary>
    private readonly string root;
    /// <summary>
    /// The ".galnolio-update" folder under root. It holds the lock, journal, installed record,
    /// trusted manifest, downloads and backups.
    /// </summary>
    private readonly string work;
    private readonly PatchChannel channel;
    private readonly HttpClient http;
    /// <summary>
    /// Reports whether the game is running; install and recovery refuse to proceed while it returns
    /// true.
    /// </summary>
    private readonly Func<bool> running;
    /// <summary>
    /// Called with the zero-based index after each file is replaced. It runs inside Install's try
    /// block, so an exception thrown here rolls the install back.
    /// </summary>
    internal Action<int>? AfterApply;
    /// <summary>
    /// Tick count of the last download progress report. It is shared across downloads so reports
    /// come at most every 100 ms.
    /// </summary>
    private long lastProgress;

    public PatchService(string root, PatchChannel? channel = null, HttpMessageHandler? handler = null, Func<bool>? running = null)
    {
        // Normalised first because work and every Safe call derive from it.
        this.root = Path.GetFullPath(root);
        this.channel = channel ?? LoadChannel();
        this.running = running ?? ClientServices.GameRunning;
        // Rejects an unsuitable channel URL before any request can be made.
        ValidateEndpoint(new Uri(this.channel.Url));
        // asset is false because the dot-prefixed folder would fail Allowed.
        work = Safe(this.root, ".galnolio-update", false);
        // With redirects disabled, a 3xx response fails EnsureSuccessStatusCode, so requests only
        // reach the validated endpoint. The 20-minute timeout caps each whole request.
        http = new(handler ?? new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Brotli }) { Timeout = TimeSpan.FromMinutes(20) };
    }
    /// <summary>
    /// Reads the embedded channel settings: URL, PEM public key, minimum release and format, and
    /// whether local edits are protected.
    /// </summary>
    public static PatchChannel LoadChannel()
    {
        using var stream = Resources.Open("patch-channel.json");
        return JsonSerializer.Deserialize<PatchChannel>(stream, Json)!;
    }
    /// <summary>
    /// Returns the lowercase hex SHA-256 of the whole file, the same form used by manifest entries
    /// and Digest.
    /// </summary>
    public static string FileHash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
    /// <summary>
    /// Takes a '/'-separated relative path. The rules run in order: any dot-prefixed segment is
    /// refused, user settings are refused, public voice paths and the two BGM tracks are admitted,
    /// root files must be in CoreFiles, and other paths need an allowed folder plus the extension
    /// and name filters.
    /// </summary>
    internal static bool Allowed(string path)
    {
        var parts = path.Split('/');
        if (parts.Any(p => p.StartsWith('.'))) return false;
        // parts[1] is not checked, so user settings under every language folder are refused, for
        // example "Localization/de/Settings/User/a.ini".
        if (parts.Length >= 5 && parts[0].Equals("Localization", StringComparison.OrdinalIgnoreCase) && parts[2].Equals("Settings", StringComparison.OrdinalIgnoreCase) && parts[3].Equals("User", StringComparison.OrdinalIgnoreCase)) return false;
        // Voice paths skip the folder and extension rules, but the dot and user-settings checks
        // above still apply to them.
        if (PublicVoicePaths.Value.Contains(path)) return true;
        if (path.Equals("BGM/Athens.ogg", StringComparison.OrdinalIgnoreCase) || path.Equals("BGM/Sparta.ogg", StringComparison.OrdinalIgnoreCase)) return true;
        if (parts.Length == 1) return CoreFiles.Contains(path);
        if (!AssetFolders.Contains(parts[0])) return false;
        // In a base character folder only the two files directly inside it pass:
        // "Characters/base/male.jcs" is allowed, but "Characters/base/x/male.jcs" (four parts) and
        // "Characters/base/arm.jcs" are not.
        if ((parts[0].Equals("Characters", StringComparison.OrdinalIgnoreCase) || parts[0].Equals("Characters_New", StringComparison.OrdinalIgnoreCase)) && parts.Length > 2 && parts[1].Equals("base", StringComparison.OrdinalIgnoreCase))
            return parts.Length == 3 && (parts[2].Equals("male.jcs", StringComparison.OrdinalIgnoreCase) || parts[2].Equals("female.jcs", StringComparison.OrdinalIgnoreCase));
        // Lowercasing makes the substring and suffix checks below case-insensitive.
        var name = parts[^1].ToLowerInvariant();
        // For example, "Sound/hit.WAV" becomes "hit.wav" and passes, "Effect/fire.old.gwo" fails
        // on ".old", and "Map/a.dat.bak" fails because ".bak" is not an allowed extension.
        return AssetExtensions.Contains(Path.GetExtension(name)) && !name.Contains("backup") && !name.Contains(".bak") && !name.Contains(".before") && !name.Contains(".old") && !name.EndsWith(".log") && !name.EndsWith(".sqlite") && !name.EndsWith(".db") && !name.EndsWith(".tmp") && !name.EndsWith(".exe") && !name.EndsWith(".dll") && !name.EndsWith(".ps1") && !name.EndsWith(".py") && !name.EndsWith(".bat") && !name.EndsWith(".cmd") && !name.EndsWith(".pem") && !name.EndsWith(".key");
    }
    /// <summary>
    /// Maps a relative path to a full path under root and throws on anything malformed. asset=true
    /// also applies Allowed; callers pass false for files in the work folder.
    /// </summary>
    internal static string Safe(string root, string relative, bool asset = true)
    {
        // Refuses empty or overlong paths, backslashes, drive colons, rooted paths and control
        // characters, so only plain '/'-separated relative paths go further.
        if (string.IsNullOrWhiteSpace(relative) || relative.Length > 220 || relative.Contains('\\') || relative.Contains(':') || relative.StartsWith('/') || relative.IndexOfAny(['\0', '\r', '\n']) >= 0) throw new InvalidDataException("Invalid update path.");
        // Rejects empty segments (from "//" or a trailing slash), "." and "..", trailing dots or
        // spaces, and reserved device names with or without an extension, such as "nul" or
        // "COM1.txt".
        foreach (var part in relative.Split('/')) if (part is "" or "." or ".." || part.EndsWith('.') || part.EndsWith(' ') || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Regex.IsMatch(part, "^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])($|\\.)", RegexOptions.IgnoreCase)) throw new InvalidDataException("Invalid update filename.");
        if (asset && !Allowed(relative)) throw new InvalidDataException("This update includes a protected file.");
        var full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        // The separator is appended to root so that a sibling such as "C:\Game2" does not pass as
        // being under "C:\Game".
        if (!full.StartsWith(Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Update path leaves the game folder.");
        // Walks from the target through every ancestor up to the drive root, including folders
        // above root, and throws if any existing one is a reparse point. Missing entries are
        // skipped so new files can still be created.
        for (var current = full; current != null; current = Path.GetDirectoryName(current)) try { if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new IOException("Updates cannot use linked files or folders."); } catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
        return full;
    }
    private static void ValidateEndpoint(Uri uri)
    {
        var vpn = IPAddress.TryParse(uri.Host, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork && ip.GetAddressBytes()[0] == 100 && ip.GetAddressBytes()[1] is >= 64 and <= 127;
        // HTTPS is always accepted, while plain HTTP needs a loopback host or that address range.
        // No credentials, query or fragment are allowed because object URLs are resolved relative
        // to this one.
        if (!uri.IsAbsoluteUri || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 || (uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp || !(uri.IsLoopback || vpn)))) throw new InvalidDataException("Updates require HTTPS or the private test connection.");
    }

    /// <summary>
    /// Opens the lock file with FileShare.None, so a second opener gets an IOException that is
    /// reported as a busy launcher. The caller owns the returned stream, and the lock lasts until
    /// it is disposed.
    /// </summary>
    private FileStream Lease()
    {
        Safe(root, ".galnolio-update", false);
        Directory.CreateDirectory(work);
        try { return new FileStream(Safe(work, "lock", false), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { throw new IOException("Another launcher is checking or installing updates. Wait for it to finish."); }
    }
    /// <summary>
    /// Hands the held lock to a PlayLease, so no other launcher can check, install or recover while
    /// the game is being prepared.
    /// </summary>
    public PlayLease AcquirePlayLease()
    {
        var held = Lease();
        try
        {
            if (NeedsRecovery) throw new IOException("An update needs recovery. Click Updates before starting the game.");
            return new(this, held);
        }
        catch
        {
            // Releases the lock when the recovery check fails, so a refused lease does not leave
            // the folder locked.
            held.Dispose();
            throw;
        }
    }
    /// <summary>
    /// Called before downloads, before backups, before the journal and before each replacement,
    /// because the game can be started at any of those points.
    /// </summary>
    private void RequireClosed() { if (running()) throw new InvalidOperationException("Close all game windows before installing updates, then click Updates again."); }
    private string JournalPath => Safe(work, "journal.json", false);
    private string StatePath => Safe(work, "installed.json", false);
    private string TrustedManifestPath => Safe(work, "trusted-manifest.json", false);
    /// <summary>
    /// The journal is the only recovery signal. It exists from the Applying write until Finish or
    /// Rollback deletes it.
    /// </summary>
    public bool NeedsRecovery => File.Exists(JournalPath);

    /// <summary>
    /// Takes the lock only long enough to check for a pending journal.
    /// </summary>
    public void RequireReady() { using var lease = Lease(); if (NeedsRecovery) throw new IOException("An update needs recovery. Click Updates before starting the game."); }

    /// <summary>
    /// Relies on the caller's lease instead of locking again; the lease must belong to this
    /// instance and must not be disposed.
    /// </summary>
    public void RequireReady(PlayLease play)
    {
        play.Validate(this);
        if (NeedsRecovery) throw new IOException("An update needs recovery. Click Updates before starting the game.");
    }

    /// <summary>
    /// Root-level paths count only if they are in CoreFiles. Nested paths count if they are
    /// required files, anything under the Sys settings folder or "Coll/", or ".lua"/".xml" files
    /// under UI/XML. Because &amp;&amp; binds tighter than ||, the extension test applies only to
    /// UI/XML: "Coll/a.bin" counts but "Localization/en_us/UI/XML/a.png" does not.
    /// </summary>
    internal static bool CriticalForPlay(string path) => !path.Contains('/') ? CoreFiles.Contains(path)
        : RequiredPlayFiles.Contains(path, StringComparer.OrdinalIgnoreCase) ||
          path.StartsWith("Localization/en_us/Settings/Sys/", StringComparison.OrdinalIgnoreCase) ||
          path.StartsWith("Coll/", StringComparison.OrdinalIgnoreCase) ||
          path.StartsWith("Localization/en_us/UI/XML/", StringComparison.OrdinalIgnoreCase) &&
              (path.EndsWith(".lua", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Needs a trusted installed release, then hashes only the critical files and keeps each one
    /// open for reading. The returned object must stay alive until launch, and on any failure every
    /// opened stream is closed.
    /// </summary>
    public VerifiedPlayFiles VerifyForPlay(PlayLease play)
    {
        RequireReady(play);
        var trusted = TrustedInstalledFiles(play) ?? throw new IOException("Click Updates once to verify this client before playing.");
        var released = new HashSet<string>(trusted.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        if (RequiredPlayFiles.Any(path => !released.Contains(path)))
            throw new IOException("The installed release is incomplete. Click Updates before playing.");
        var critical = trusted.Where(f => CriticalForPlay(f.Path)).ToList();
        var checkedBytes = critical.Sum(f => f.Size);
        // Bounds the work at 1 to 2048 files and 512 MiB; a release outside those limits needs a
        // newer launcher.
        if (critical.Count is < 1 or > 2048 || checkedBytes > 512L * 1024 * 1024)
            throw new IOException("The client verification contract needs an updated launcher.");
        var held = new List<FileStream>();
        try
        {
            foreach (var file in critical)
            {
                var path = Safe(root, file.Path, true);
                FileStream stream;
                // FileShare.Read lets the game read the file but stops any writer from opening it
                // while this handle is held.
                try { stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan); }
                catch (IOException)
                { throw new IOException($"Game file is missing or in use: {file.Path}. Close the game and use Repair files before playing."); }
                held.Add(stream);
                // Checks the size first and then hashes the same open stream, so the verified
                // content is what stays locked.
                if (stream.Length != file.Size || Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant() != file.Sha256)
                    throw new IOException($"Game file changed: {file.Path}. Close the game and use Repair files before playing.");
            }
            // Checked again because a journal could have appeared while the files were being
            // hashed.
            RequireReady(play);
            return new(held, trusted, checkedBytes);
        }
        catch { foreach (var stream in held) stream.Dispose(); throw; }
    }

    /// <summary>
    /// Wraps the lock stream. Validate rejects leases from another service instance or leases that
    /// are already disposed, and Interlocked.Exchange makes a repeated Dispose a no-op.
    /// </summary>
    public sealed class PlayLease : IDisposable
    {
        private readonly PatchService owner;
        private FileStream? held;
        internal PlayLease(PatchService owner, FileStream held) { this.owner = owner; this.held = held; }
        internal void Validate(PatchService expected)
        {
            if (!ReferenceEquals(owner, expected)) throw new InvalidOperationException("This Play lease belongs to another launcher instance.");
            if (Volatile.Read(ref held) is null) throw new ObjectDisposedException(nameof(PlayLease));
        }
        public void Dispose() => Interlocked.Exchange(ref held, null)?.Dispose();
    }
    /// <summary>
    /// Owns the read handles opened by VerifyForPlay; disposing it releases every one of them.
    /// CheckedFiles equals the number of held streams.
    /// </summary>
    public sealed class VerifiedPlayFiles : IDisposable
    {
        private readonly List<FileStream> held;
        public IReadOnlyList<PatchFile> TrustedFiles { get; }
        public int CheckedFiles { get; }
        public long CheckedBytes { get; }
        internal VerifiedPlayFiles(List<FileStream> held, IReadOnlyList<PatchFile> trusted, long bytes) { this.held = held; TrustedFiles = trusted; CheckedFiles = held.Count; CheckedBytes = bytes; }
        public void Dispose() { foreach (var stream in held) stream.Dispose(); held.Clear(); }
    }
    /// <summary>
    /// Writes to a unique temp file beside the target, flushes it to disk, and then replaces or
    /// moves it into place, so readers see either the old content or the new. The finally block
    /// removes the temp file if a step failed before the swap.
    /// </summary>
    internal static void Atomic(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                output.Write(bytes);
                output.Flush(true);
            }
            if (File.Exists(path))
                File.Replace(temp, path, null);
            else
                File.Move(temp, path);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    private static byte[] Serialize<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, Json);
    /// <summary>
    /// Lowest acceptable release: the larger of the channel minimum and the installed release. With
    /// a minimum of 100 and 105 installed, the floor is 105, and Decode rejects a manifest for
    /// release 104.
    /// </summary>
    private long Floor()
    {
        var local = channel.MinimumRelease;
        if (File.Exists(StatePath)) local = Math.Max(local, JsonSerializer.Deserialize<InstalledPatch>(File.ReadAllBytes(StatePath), Json)!.Release);
        return local;
    }
    /// <summary>
    /// Maps each path to the hash from the last verified install, so Check can tell a local edit
    /// from a file this launcher installed. It is empty when there is no record or the record has
    /// no file list, and any malformed entry throws.
    /// </summary>
    private Dictionary<string, string> VerifiedBaseline()
    {
        var baseline = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(StatePath)) return baseline;
        var installed = JsonSerializer.Deserialize<InstalledPatch>(File.ReadAllBytes(StatePath), Json) ?? throw new IOException("Installed update record is damaged.");
        if (installed.Files is null) return baseline;
        if (installed.Files.Count > 50_000) throw new IOException("Installed baseline is too large.");
        foreach (var file in installed.Files)
        {
            Safe(root, file.Path, true);
            if (!Digest.IsMatch(file.Sha256) || file.Size is < 0 or > 1024L * 1024 * 1024 || !baseline.TryAdd(file.Path, file.Sha256))
                throw new IOException("Installed baseline is damaged.");
        }
        return baseline;
    }
    /// <summary>
    /// When the manifest's release equals the installed one, the version and the whole set of path,
    /// hash and size must match exactly, so one release number cannot carry two different contents.
    /// A different release or a record without files passes.
    /// </summary>
    private void RequireSameReleaseIdentity(PatchManifest manifest)
    {
        if (!File.Exists(StatePath)) return;
        var installed = JsonSerializer.Deserialize<InstalledPatch>(File.ReadAllBytes(StatePath), Json);
        if (installed?.Release != manifest.Release || installed.Files is null) return;
        var installedFiles = new Dictionary<string, PatchFile>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in installed.Files)
            if (!installedFiles.TryAdd(file.Path, file)) throw new IOException("Installed baseline contains duplicate files.");
        if (installed.Version != manifest.Version || installedFiles.Count != manifest.Files.Count ||
            manifest.Files.Any(file => !installedFiles.TryGetValue(file.Path, out var old) || old.Sha256 != file.Sha256 || old.Size != file.Size))
            throw new IOException("This signed release number conflicts with the already verified release. Nothing was downloaded or replaced.");
    }
    /// <summary>
    /// Hashes every listed file on disk. It runs before a release is recorded as installed or
    /// committed, so the record never claims files that do not match.
    /// </summary>
    private void VerifyFiles(List<PatchFile> files)
    {
        if (files.Count is < 1 or > 50_000) throw new IOException("Invalid full release verification record.");
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            var path = Safe(root, file.Path, true);
            if (!paths.Add(file.Path) || !Digest.IsMatch(file.Sha256) || file.Size is < 0 or > 1024L * 1024 * 1024 || !File.Exists(path) ||
                new FileInfo(path).Length != file.Size || FileHash(path) != file.Sha256)
                throw new IOException("A release file changed or failed verification. The installed release was not advanced.");
        }
    }
    /// <summary>
    /// Compares two lists ignoring order and path case. A duplicate path in a returns false.
    /// </summary>
    private static bool SameFiles(IReadOnlyList<PatchFile> a, IReadOnlyList<PatchFile> b)
    {
        if (a.Count != b.Count) return false;
        var expected = new Dictionary<string, PatchFile>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in a) if (!expected.TryAdd(file.Path, file)) return false;
        return b.All(entry => expected.TryGetValue(entry.Path, out var old) && old.Sha256 == entry.Sha256 && old.Size == entry.Size);
    }
    /// <summary>
    /// Decode checks the signature again and applies the floor and identity checks; the signed
    /// release, version and file list must then equal the recorded ones.
    /// </summary>
    private PatchManifest ValidateEnvelope(byte[] envelope, long release, string version, List<PatchFile> files)
    {
        if (envelope.Length > 16 * 1024 * 1024) throw new InvalidDataException("Trusted manifest is too large.");
        var manifest = Decode(envelope);
        if (manifest.Release != release || manifest.Version != version || !SameFiles(manifest.Files, files)) throw new IOException("The signed manifest does not match the verified release files.");
        return manifest;
    }
    /// <summary>
    /// Takes its own short play lease for callers that do not already hold one.
    /// </summary>
    public IReadOnlyList<PatchFile>? TrustedInstalledFiles() { using var play = AcquirePlayLease(); return TrustedInstalledFiles(play); }
    /// <summary>
    /// Returns null when nothing has been installed yet. A record without a file list, or a missing
    /// or oversized manifest, throws. Otherwise it rechecks the stored signed envelope against the
    /// record and returns copies without PreviousSha256. Files on disk are not hashed here.
    /// </summary>
    public IReadOnlyList<PatchFile>? TrustedInstalledFiles(PlayLease play)
    {
        play.Validate(this);
        if (NeedsRecovery) throw new IOException("Finish update recovery before starting voice.");
        if (!File.Exists(StatePath)) return null;
        var installed = JsonSerializer.Deserialize<InstalledPatch>(File.ReadAllBytes(StatePath), Json) ?? throw new IOException("The installed release record is damaged.");
        if (installed.Files is null || !File.Exists(TrustedManifestPath) || new FileInfo(TrustedManifestPath).Length > 16L * 1024 * 1024)
            throw new IOException("Run Updates to verify the installed voice files before starting voice.");
        var manifest = ValidateEnvelope(File.ReadAllBytes(TrustedManifestPath), installed.Release, installed.Version, installed.Files);
        return manifest.Files.Select(f => new PatchFile(f.Path, f.Sha256, f.Size)).ToList().AsReadOnly();
    }
    public bool HasAuthenticatedGameFolder()
    {
        var signaturePath = Safe(root, "RELEASE-SIGNATURE.json", false);
        // Returns false without taking the lock when neither record exists.
        if (!File.Exists(StatePath) && !File.Exists(signaturePath)) return false;
        using var lease = Lease();
        if (File.Exists(StatePath))
        {
            if (new FileInfo(StatePath).Length > 16L * 1024 * 1024) throw new IOException("The installed release record is too large.");
            var installed = JsonSerializer.Deserialize<InstalledPatch>(File.ReadAllBytes(StatePath), Json) ?? throw new IOException("The installed release record is damaged.");
            // A record with a file list must be backed by the stored signed manifest. A record
            // without one falls through to the packaged signature file below.
            if (installed.Files is not null)
            {
                if (!File.Exists(TrustedManifestPath) || new FileInfo(TrustedManifestPath).Length > 16L * 1024 * 1024)
                    throw new IOException("The signed installation record is missing or damaged. Use the complete current client package.");
                var manifest = ValidateEnvelope(File.ReadAllBytes(TrustedManifestPath), installed.Release, installed.Version, installed.Files);
                return RequiredPlayFiles.All(path => manifest.Files.Any(f => f.Path.Equals(path, StringComparison.OrdinalIgnoreCase)));
            }
        }
        if (!File.Exists(signaturePath)) return false;
        if (new FileInfo(signaturePath).Length > 16L * 1024 * 1024) throw new IOException("The signed client package record is too large.");
        // The packaged signature file passes the full Decode checks, but its listed files are not
        // hashed here.
        var seedManifest = Decode(File.ReadAllBytes(signaturePath));
        return RequiredPlayFiles.All(path => seedManifest.Files.Any(f => f.Path.Equals(path, StringComparison.OrdinalIgnoreCase)));
    }
    /// <summary>
    /// The envelope holds a base64 payload and signature. The raw payload bytes are checked with
    /// RSA PKCS#1 v1.5 over SHA-256 using the channel's PEM key, and only then parsed as a
    /// manifest.
    /// </summary>
    internal PatchManifest Decode(byte[] bytes)
    {
        var signed = JsonSerializer.Deserialize<SignedPatch>(bytes, Json) ?? throw new InvalidDataException("Missing update manifest.");
        var payload = Convert.FromBase64String(signed.Payload);
        var signature = Convert.FromBase64String(signed.Signature);
        using var rsa = RSA.Create();
        rsa.ImportFromPem(channel.PublicKey.AsSpan());
        if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new InvalidDataException("The update signature could not be verified. Nothing was installed.");
        var manifest = JsonSerializer.Deserialize<PatchManifest>(payload, Json) ?? throw new InvalidDataException("Invalid update manifest.");
        // Format must be 1 or 2 and at least the channel minimum; the release must not be below
        // Floor; the version must be non-blank and at most 80 characters; there must be 1 to
        // 50,000 files.
        if (manifest.Format < channel.MinimumFormat || manifest.Format is < 1 or > 2 || manifest.Release < Floor() || string.IsNullOrWhiteSpace(manifest.Version) || manifest.Version.Length > 80 || manifest.Files is null || manifest.Files.Count is < 1 or > 50_000)
            throw new InvalidDataException("This update is invalid or older than your installed release.");
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var entry in manifest.Files)
        {
            // Applies Allowed, so one protected path rejects the whole manifest.
            Safe(root, entry.Path);
            if (!paths.Add(entry.Path) || !Digest.IsMatch(entry.Sha256) || entry.Size is < 0 or > 1024L * 1024 * 1024) throw new InvalidDataException("Invalid update file listing.");
            // Each entry may list up to 128 distinct, well-formed earlier hashes, which Check
            // accepts as known versions of that file.
            if (entry.PreviousSha256 is not null && (entry.PreviousSha256.Count > 128 || entry.PreviousSha256.Any(h => !Digest.IsMatch(h)) || entry.PreviousSha256.Distinct().Count() != entry.PreviousSha256.Count)) throw new InvalidDataException("Invalid signed prior-file hashes.");
            if (!ApprovedVoiceTrust(entry.Path, entry.Sha256, manifest.Release)) throw new InvalidDataException("Unapproved public voice trust content.");
            // checked makes an overflowing total throw instead of wrapping below the 30 GiB cap.
            checked { total += entry.Size; }
        }
        if (total > 30L * 1024 * 1024 * 1024) throw new InvalidDataException("Update exceeds the supported size.");
        // A path may not also be a folder of another path. For "Effect/a/b.gwo" the loop checks
        // "Effect" and "Effect/a", and the set's comparer makes this case-insensitive.
        foreach (var path in paths)
        {
            var slash = path.IndexOf('/');
            while (slash >= 0) { if (paths.Contains(path[..slash])) throw new InvalidDataException("Conflicting update paths."); slash = path.IndexOf('/', slash + 1); }
        }
        RequireSameReleaseIdentity(manifest);
        return manifest;
    }
    /// <summary>
    /// The 45-second timer is reset before each read, so a slow but steady transfer continues while
    /// a stalled one is cancelled; the linked source also honours the caller's token. The body is
    /// capped at 16 MiB, the same limit ValidateEnvelope enforces.
    /// </summary>
    private async Task<byte[]> ManifestBytes(CancellationToken ct)
    {
        var idleLimit = TimeSpan.FromSeconds(45);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(idleLimit);
        using var response = await http.GetAsync(channel.Url, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        response.EnsureSuccessStatusCode();
        using var input = await response.Content.ReadAsStreamAsync(timeout.Token);
        using var output = new MemoryStream();
        var buffer = new byte[64 * 1024];
        while (true)
        {
            timeout.CancelAfter(idleLimit);
            var count = await input.ReadAsync(buffer, timeout.Token);
            if (count == 0) break;
            if (output.Length + count > 16L * 1024 * 1024) throw new InvalidDataException("Update listing is too large.");
            output.Write(buffer, 0, count);
        }
        return output.ToArray();
    }
    /// <summary>
    /// Under the lock, any pending journal is finished or rolled back first, and then every
    /// manifest file is hashed. The plan carries the raw signed bytes so Install can re-verify
    /// them.
    /// </summary>
    public async Task<PatchPlan> Check(IProgress<PatchProgress>? progress = null, CancellationToken ct = default)
    {
        using var lease = Lease();
        RecoverCore();
        progress?.Report(new("Checking for updates…", 0));
        var bytes = await ManifestBytes(ct);
        var manifest = Decode(bytes);
        var changes = new List<PatchChange>();
        var baseline = channel.ProtectLocalEdits ? VerifiedBaseline() : new(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < manifest.Files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var entry = manifest.Files[i];
            var path = Safe(root, entry.Path);
            var local = File.Exists(path) ? FileHash(path) : null;
            // A missing file hashes to null and so always differs. LocalEdit is set only when
            // protection is on, the file exists, its hash is not a signed earlier hash, and it
            // differs from the baseline: local hash H with prior list [H] is not an edit, and
            // neither is a baseline entry equal to H.
            if (local != entry.Sha256 || new FileInfo(path).Exists && new FileInfo(path).Length != entry.Size)
                changes.Add(new(entry, local, channel.ProtectLocalEdits && local is not null && entry.PreviousSha256?.Contains(local) != true && (!baseline.TryGetValue(entry.Path, out var installed) || installed != local)));
            // Reports on every 25th file and the last one. At i = 24 of 200 files the percentage
            // is 25 * 100 / 200 = 12.
            if (i % 25 == 0 || i == manifest.Files.Count - 1) progress?.Report(new($"Checking files {i + 1:N0}/{manifest.Files.Count:N0}", (i + 1) * 100 / manifest.Files.Count));
        }
        if (changes.Count == 0)
        {
            // When nothing differs, the client is recorded as this release with its signed
            // manifest, so play can be trusted without running Install.
            VerifyFiles(manifest.Files);
            Atomic(StatePath, Serialize(new InstalledPatch(manifest.Release, manifest.Version, manifest.Files.Select(f => new PatchFile(f.Path, f.Sha256, f.Size)).ToList())));
            Atomic(TrustedManifestPath, bytes);
        }
        return new(manifest, changes, bytes);
    }
    /// <summary>
    /// Objects are cached under their hash, and a cached file of the right size and hash is reused.
    /// Otherwise the object URL is resolved relative to the channel URL, so
    /// ".../live/manifest.json" becomes ".../live/objects/&lt;hash&gt;".
    /// </summary>
    private async Task Download(PatchFile entry, IProgress<PatchProgress>? progress, long completed, long total, CancellationToken ct)
    {
        var cached = Safe(work, "downloads/" + entry.Sha256, false);
        Directory.CreateDirectory(Path.GetDirectoryName(cached)!);
        if (File.Exists(cached) && new FileInfo(cached).Length == entry.Size && FileHash(cached) == entry.Sha256) return;
        var partial = Safe(work, "downloads/" + entry.Sha256 + ".part", false);
        var uri = new Uri(new(channel.Url), "objects/" + entry.Sha256);
        using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        // A declared length that disagrees with the signed size fails before anything is written.
        if (response.Content.Headers.ContentLength is { } length && length != entry.Size) throw new InvalidDataException("Update download has the wrong size.");
        long received = 0;
        using (var input = await response.Content.ReadAsStreamAsync(ct))
        using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
        {
            var buffer = new byte[64 * 1024];
            int read;
            while ((read = await input.ReadAsync(buffer, ct)) > 0)
            {
                received += read;
                // The running count enforces the signed size even when no length header was sent.
                if (received > entry.Size) throw new InvalidDataException("Update download exceeds the expected size.");
                await output.WriteAsync(buffer.AsMemory(0, read), ct);
                var now = Environment.TickCount64;
                if (now - lastProgress >= 100)
                {
                    lastProgress = now;
                    // The percentage spans the whole plan: bytes from earlier files plus this one,
                    // over the total. Math.Max avoids dividing by zero when every change is an
                    // empty file.
                    progress?.Report(new($"Downloading {entry.Path} · {(completed + received) / 1_048_576.0:0.0}/{total / 1_048_576.0:0.0} MB", (int)((completed + received) * 100 / Math.Max(1, total))));
                }
            }
            await output.FlushAsync(ct);
            output.Flush(true);
            if (received != entry.Size) throw new IOException("Download stopped early. Click Updates to retry.");
        }
        // The completed partial file is hashed before it enters the cache, so the cache holds only
        // verified objects.
        if (FileHash(partial) != entry.Sha256) throw new InvalidDataException("Downloaded file failed verification. Nothing was installed.");
        if (File.Exists(cached)) File.Delete(cached);
        File.Move(partial, cached);
    }
    /// <summary>
    /// Works only on a plan from Check, and repeats every check under its own lock because files or
    /// the installed release may have changed since then.
    /// </summary>
    public async Task Install(PatchPlan plan, IProgress<PatchProgress>? progress = null, CancellationToken ct = default, bool allowLocalEdits = false)
    {
        using var lease = Lease();
        RecoverCore();
        RequireClosed();
        // Another install may have advanced the floor after the check.
        if (plan.Manifest.Release < Floor()) throw new IOException("A newer update has already been installed. Check again.");
        RequireSameReleaseIdentity(plan.Manifest);
        // The plan's manifest must equal its signed bytes.
        if (plan.SignedEnvelope is not null) ValidateEnvelope(plan.SignedEnvelope, plan.Manifest.Release, plan.Manifest.Version, plan.Manifest.Files);
        if (channel.ProtectLocalEdits && !allowLocalEdits && plan.Changes.Any(c => c.LocalEdit)) throw new IOException("Some game files contain local changes. Review the listed files before explicitly repairing them. Nothing was downloaded or replaced.");
        // Every target must still hold the hash seen by Check and be openable exclusively, before
        // any byte is downloaded.
        foreach (var change in plan.Changes)
        {
            var target = Safe(root, change.File.Path);
            if ((File.Exists(target) ? FileHash(target) : null) != change.OldHash) throw new IOException("A game file changed after checking. Nothing was downloaded. Check again.");
            if (File.Exists(target)) try { using var exclusive = new FileStream(target, FileMode.Open, FileAccess.ReadWrite, FileShare.None); } catch (IOException) { throw new IOException("A game or voice file is still in use. Close the game and its voice helper before updating. Nothing was downloaded."); }
        }
        var total = plan.Changes.Sum(c => c.File.Size);
        var existing = plan.Changes.Sum(c => { var local = Safe(root, c.File.Path); return File.Exists(local) ? new FileInfo(local).Length : 0; });
        // Needs room for the download and a temporary replacement copy (twice the new bytes),
        // backups of the existing files, and 64 MiB of headroom. With 100 MiB new and 80 MiB
        // existing, that is 200 + 80 + 64 = 344 MiB.
        if (new DriveInfo(Path.GetPathRoot(root)!).AvailableFreeSpace < total * 2 + existing + 64 * 1024 * 1024) throw new IOException("Not enough free disk space to download and back up this update.");
        long completed = 0;
        foreach (var change in plan.Changes) { ct.ThrowIfCancellationRequested(); await Download(change.File, progress, completed, total, ct); completed += change.File.Size; }
        ct.ThrowIfCancellationRequested();
        RequireClosed();
        // A unique folder for each attempt, so backups from an earlier attempt are never
        // overwritten.
        var backupRoot = $"backup/{plan.Manifest.Release}-{Guid.NewGuid():N}";
        var backups = new List<PatchBackup>();
        foreach (var change in plan.Changes)
        {
            ct.ThrowIfCancellationRequested();
            var target = Safe(root, change.File.Path);
            var current = File.Exists(target) ? FileHash(target) : null;
            if (current != change.OldHash) throw new IOException("A game file changed during the download. Click Updates to check again.");
            var backup = backupRoot + "/" + change.File.Path;
            // A file that did not exist gets no copy and keeps a null OldHash, which tells
            // Rollback to delete it.
            if (current is not null)
            {
                var copy = Safe(work, backup, false);
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                File.Copy(target, copy);
                // Forces the copy to disk and checks its hash before the original can be replaced.
                using (var flush = new FileStream(copy, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) flush.Flush(true);
                if (FileHash(copy) != current) throw new IOException("Update backup could not be verified.");
            }
            backups.Add(new(change.File.Path, current, change.File.Sha256, backup));
        }
        ct.ThrowIfCancellationRequested();
        RequireClosed();
        var installedFiles = plan.Manifest.Files.Select(f => new PatchFile(f.Path, f.Sha256, f.Size)).ToList();
        // From this write until Finish or Rollback, NeedsRecovery is true, and the journal alone
        // is enough to complete or undo the install after a crash.
        var journal = new PatchJournal("Applying", plan.Manifest.Release, plan.Manifest.Version, backups, installedFiles, plan.SignedEnvelope);
        Atomic(JournalPath, Serialize(journal));
        try
        {
            // Each step checks the game again and checks the target's hash, so a file changed
            // during installation is never overwritten.
            for (var applied = 0; applied < backups.Count; applied++)
            {
                RequireClosed();
                var entry = backups[applied];
                var target = Safe(root, entry.Path);
                if ((File.Exists(target) ? FileHash(target) : null) != entry.OldHash) throw new IOException("A game file changed before installation.");
                ReplaceFrom(Safe(work, "downloads/" + entry.NewHash, false), target, entry.NewHash);
                progress?.Report(new($"Installing {applied + 1}/{backups.Count} · please wait", (applied + 1) * 100 / Math.Max(1, backups.Count)));
                AfterApply?.Invoke(applied);
            }
            // Checks every file in the release, not only the replaced ones, before committing.
            VerifyFiles(installedFiles);
            // Committed is written to disk before Finish, so a crash inside Finish is completed on
            // recovery instead of rolled back.
            journal = journal with { State = "Committed" };
            Atomic(JournalPath, Serialize(journal));
            Finish(journal);
        }
        catch
        {
            // Only an Applying install is undone. A failure after the Committed write leaves the
            // journal for recovery to finish.
            if (journal.State == "Applying") Rollback(journal);
            throw;
        }
        progress?.Report(new("Update complete. Ready to play.", 100));
    }
    /// <summary>
    /// Used both for installing downloads and for restoring backups. The source is verified, copied
    /// beside the target on the same volume, flushed and rechecked before the swap, and the temp
    /// file is removed on every path out.
    /// </summary>
    private static void ReplaceFrom(string source, string target, string hash)
    {
        if (FileHash(source) != hash) throw new IOException("Update or backup file failed verification.");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var replacement = target + ".galnolio-" + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.Copy(source, replacement);
            using (var flush = new FileStream(replacement, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) flush.Flush(true);
            if (FileHash(replacement) != hash) throw new IOException("File verification failed.");
            if (File.Exists(target)) File.Replace(replacement, target, null);
            else File.Move(replacement, target);
        }
        finally
        {
            if (File.Exists(replacement)) File.Delete(replacement);
        }
    }
    /// <summary>
    /// Every journaled file must now hold its new hash, and then the full list is verified and the
    /// envelope rechecked. The installed record and trusted manifest are written before the journal
    /// is deleted, so a crash repeats Finish. Without a full file list the record has none, and
    /// trusted lookups will ask for Updates.
    /// </summary>
    private void Finish(PatchJournal journal)
    {
        foreach (var entry in journal.Files)
            if (!File.Exists(Safe(root, entry.Path)) || FileHash(Safe(root, entry.Path)) != entry.NewHash) throw new IOException("Recovery needs attention: an installed file changed.");
        if (journal.VerifiedFiles is not null) VerifyFiles(journal.VerifiedFiles);
        if (journal.SignedEnvelope is not null)
        {
            if (journal.VerifiedFiles is null) throw new IOException("Signed recovery is missing its full verified file list.");
            ValidateEnvelope(journal.SignedEnvelope, journal.Release, journal.Version, journal.VerifiedFiles);
        }
        Atomic(StatePath, Serialize(new InstalledPatch(journal.Release, journal.Version, journal.VerifiedFiles)));
        if (journal.SignedEnvelope is not null) Atomic(TrustedManifestPath, journal.SignedEnvelope);
        File.Delete(JournalPath);
    }
    /// <summary>
    /// The first pass only validates: each file must be old, new or missing, and each backup must
    /// still hash to its old value, so restoring does not start unless it can complete. The second
    /// pass runs in reverse order, restores files that differ from their old content and deletes
    /// files that did not exist before. Backups are left in place.
    /// </summary>
    private void Rollback(PatchJournal journal)
    {
        foreach (var entry in journal.Files)
        {
            var target = Safe(root, entry.Path);
            var current = File.Exists(target) ? FileHash(target) : null;
            if (current != entry.OldHash && current != entry.NewHash && current is not null) throw new IOException("Recovery stopped because a game file was edited. Safety copies are preserved.");
            if (entry.OldHash is not null && FileHash(Safe(work, entry.Backup, false)) != entry.OldHash) throw new IOException("A recovery copy is damaged. Safety copies are preserved.");
        }
        foreach (var entry in journal.Files.AsEnumerable().Reverse())
        {
            var target = Safe(root, entry.Path);
            if (entry.OldHash is not null)
            {
                if (!File.Exists(target) || FileHash(target) != entry.OldHash) ReplaceFrom(Safe(work, entry.Backup, false), target, entry.OldHash);
            }
            else if (File.Exists(target)) File.Delete(target);
        }
        File.Delete(JournalPath);
    }
    /// <summary>
    /// Needs the game closed. The journal is validated before anything is touched, then finished if
    /// Committed or rolled back if Applying.
    /// </summary>
    private void RecoverCore()
    {
        if (!NeedsRecovery) return;
        RequireClosed();
        var journal = JsonSerializer.Deserialize<PatchJournal>(File.ReadAllBytes(JournalPath), Json) ?? throw new IOException("Update recovery record is damaged.");
        if (journal.State is not ("Applying" or "Committed") || journal.Files is null || journal.Files.Count > 50_000) throw new IOException("Invalid recovery record.");
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in journal.Files)
        {
            Safe(root, entry.Path);
            Safe(work, entry.Backup, false);
            // Backups must sit under "backup/" in the work folder, paths must be unique, and every
            // digest must be well formed.
            if (!paths.Add(entry.Path) || !entry.Backup.StartsWith("backup/", StringComparison.Ordinal) || !Digest.IsMatch(entry.NewHash) || entry.OldHash is not null && !Digest.IsMatch(entry.OldHash)) throw new IOException("Invalid recovery path or checksum.");
        }
        if (journal.State == "Committed") Finish(journal); else Rollback(journal);
    }
    /// <summary>
    /// Takes the lock so recovery cannot overlap a check, install or play lease.
    /// </summary>
    public void Recover() { using var lease = Lease(); RecoverCore(); }
    /// <summary>
    /// Disposes only the HTTP client; leases are released by their own Dispose.
    /// </summary>
    public void Dispose() => http.Dispose();
}
