/*
 * Locates and checks a game client folder, reading its config file, verifying listed files against
 * an embedded manifest of names, SHA-256 hashes and sizes, and restoring mismatches from a local
 * cache. Every write goes through Commit, which compares the current file hash with what the
 * caller last read, saves a verified backup, then swaps in a staged copy. Repair prepares and
 * checks every replacement before the first Commit and checks twice that the game is closed. The
 * class also builds launch settings and probes the configured server over TCP, while Resources
 * reads embedded assets.
 */
using System.Diagnostics;
using System.Drawing;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace RalriRix;

record FileEntry(string Name, string Sha256, long Size);
record ClientManifest(string Version, List<FileEntry> Files);
record FileIssue(FileEntry File, string Problem);

sealed class ClientServices
{
    private readonly Func<bool> running;
    private readonly string backupRoot;
    public string Root { get; }
    public string CacheRoot { get; }
    public ClientManifest Manifest { get; }

    public ClientServices(string root, string? cacheRoot = null, ClientManifest? manifest = null, Func<bool>? running = null, string? backupRoot = null)
    {
        // Root is normalised to a full path so the backup folder hash below stays the same for one
        // folder.
        Root = Path.GetFullPath(root);
        CacheRoot = cacheRoot ?? Path.Combine(AppContext.BaseDirectory, "repair-cache");
        using var s = Resources.Open("client-manifest.json");
        Manifest = manifest ?? JsonSerializer.Deserialize<ClientManifest>(s, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        this.running = running ?? GameRunning;
        // Backups go under the local app-data folder, one subfolder per install, named by the
        // first 12 hex characters of the SHA-256 of the UTF-8 root path.
        this.backupRoot = backupRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalreZo", "Backups", Hash(System.Text.Encoding.UTF8.GetBytes(Root))[..12]);
    }

    public static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    public string ConfigPath => Path.Combine(Root, "config.ini");
    public bool Installed => File.Exists(Path.Combine(Root, "GodsWar.exe")) && File.Exists(ConfigPath);

    public bool CanUpdate(PatchService patch)
    {
        // A missing folder or config gives false; a linked root or config throws instead.
        if (!Directory.Exists(Root) || !File.Exists(ConfigPath)) return false;
        NoLink(Root);
        NoLink(ConfigPath);
        return Installed || patch.HasAuthenticatedGameFolder();
    }

    public IniDocument ReadConfig() => new(File.ReadAllBytes(ConfigPath));
    /// <summary>
    /// Disposes each Process object whether or not the check throws.
    /// </summary>
    public static bool GameRunning() { var ps = Process.GetProcessesByName("GodsWar"); try { return ps.Any(p => !p.HasExited); } finally { foreach (var p in ps) p.Dispose(); } }
    public void RequireClosed() { if (running()) throw new InvalidOperationException("Close all game windows first, then try again. Your current settings have not been changed."); }

    private static void NoLink(string path)
    {
        // Walks from the path up through every parent, so a link anywhere along the way is
        // rejected, not only at the leaf.
        for (var p = path; !string.IsNullOrEmpty(p); p = Path.GetDirectoryName(p))
            if ((File.Exists(p) || Directory.Exists(p)) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Choose a regular game folder, without linked files or folders.");
    }

    private string SafePath(string root, string name)
    {
        // Only bare file names are accepted, so every manifest entry sits directly in the root or
        // cache folder.
        if (Path.GetFileName(name) != name || name.IndexOfAny(['/', '\\', ':']) >= 0 || name is "." or "..") throw new IOException("Invalid repair file path.");
        var p = Path.Combine(root, name);
        NoLink(p);
        return p;
    }

    /// <summary>Commits a verified replacement after making a byte-verified safety copy.
    /// This method does not stop the game.</summary>
    public string Commit(string target, byte[] bytes, string? expectedCurrent)
    {
        NoLink(target);
        if (File.Exists(target)) {
            var old = File.ReadAllBytes(target);
            // expectedCurrent must match the hash the caller read earlier; a null expectation
            // fails here whenever the file exists.
            if (expectedCurrent != Hash(old)) throw new IOException("This file changed while the window was open. Reopen Settings and try again.");
            Directory.CreateDirectory(backupRoot);
            // A UTC timestamp plus a GUID keeps each backup name unique.
            var copy = Path.Combine(backupRoot, DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff") + "-" + Guid.NewGuid().ToString("N") + "-" + Path.GetFileName(target));
            File.WriteAllBytes(copy, old);
            // Reads the copy back to confirm it before anything is replaced.
            if (Hash(File.ReadAllBytes(copy)) != Hash(old)) throw new IOException("The safety copy could not be verified.");
        } else if (expectedCurrent != null) throw new IOException("The file disappeared. Try again.");
        var staged = target + ".staging-" + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            // CreateNew fails rather than overwrite, and Flush(true) pushes the data to disk
            // before the swap.
            using (var output = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(bytes); output.Flush(true); }
            if (File.Exists(target)) {
                // Rechecked because the file could change between the backup and this point.
                if (Hash(File.ReadAllBytes(target)) != expectedCurrent) throw new IOException("The file changed. Nothing was replaced.");
                File.Replace(staged, target, null);
            } else {
                File.Move(staged, target);
            }
        } finally {
            // After a successful Replace or Move the staged file is gone, so this only removes
            // leftovers from a failure.
            if (File.Exists(staged)) File.Delete(staged);
        }
        // Callers get the backup folder path whether or not a backup was written.
        return backupRoot;
    }

    public List<FileIssue> Verify(Action<int>? progress = null)
    {
        var issues = new List<FileIssue>();
        for (var i = 0; i < Manifest.Files.Count; i++) {
            var entry = Manifest.Files[i];
            var path = SafePath(Root, entry.Name);
            if (!File.Exists(path)) issues.Add(new(entry, "Missing"));
            else if (new FileInfo(path).Length != entry.Size || Hash(File.ReadAllBytes(path)) != entry.Sha256) issues.Add(new(entry, "Different from saved build"));
            // Progress is a whole percentage after each file: with 3 files it reports 33, 66, 100.
            progress?.Invoke((i + 1) * 100 / Manifest.Files.Count);
        }
        return issues;
    }

    public void Repair(IEnumerable<FileIssue> issues)
    {
        RequireClosed();
        var prepared = new List<(string Path, byte[] Bytes, string? Old)>();
        foreach (var issue in issues) {
            // Record equality compares name, hash and size; an issue not in the manifest throws.
            var entry = Manifest.Files.Single(f => f == issue.File);
            var source = SafePath(CacheRoot, entry.Name);
            var bytes = File.ReadAllBytes(source);
            // All cached copies are checked before the first write, so a damaged one stops the
            // repair with nothing changed.
            if (bytes.Length != entry.Size || Hash(bytes) != entry.Sha256) throw new IOException("The saved repair copy is damaged. No files have been restored.");
            var target = SafePath(Root, entry.Name);
            prepared.Add((target, bytes, File.Exists(target) ? Hash(File.ReadAllBytes(target)) : null));
        }
        // The game could have started while files were being read and hashed.
        RequireClosed();
        // Commits run in order; if one throws, the ones before it stay replaced.
        foreach (var item in prepared) Commit(item.Path, item.Bytes, item.Old);
    }

    public ProcessStartInfo LaunchInfo()
    {
        if (!Installed) throw new FileNotFoundException("The game client was not found. Open Settings and choose the folder containing GodsWar.exe.");
        // Shell execution starts the executable with the client folder as its working directory.
        return new ProcessStartInfo(Path.Combine(Root, "GodsWar.exe")) { WorkingDirectory = Root, UseShellExecute = true };
    }

    public async Task<bool> Reachable()
    {
        var config = ReadConfig();
        var host = config.Get("SERVER", "IP");
        // A missing or non-numeric PORT falls back to 5995; an out-of-range port or a blank IP
        // counts as unreachable.
        var port = config.Number("SERVER", "PORT", 5995);
        if (string.IsNullOrWhiteSpace(host) || port is < 1 or > 65535) return false;
        // Each attempt has its own 1800 ms timeout, and any exception counts as failure.
        async Task<bool> Connects(int p) { try { using var c = new TcpClient(); using var t = new CancellationTokenSource(1800); await c.ConnectAsync(host, p, t.Token); return true; } catch { return false; } }
        // Both ports are tried at once; the server counts as reachable only when both connect.
        return (await Task.WhenAll(Connects(port), Connects(5997))).All(x => x);
    }
}

static class Resources
{
    /// <summary>
    /// Resource names are the file name under the assembly's Assets prefix; a missing one throws
    /// FileNotFoundException.
    /// </summary>
    public static Stream Open(string name) => Assembly.GetExecutingAssembly().GetManifestResourceStream("RalriRix.Assets." + name) ?? throw new FileNotFoundException(name);
    /// <summary>
    /// Copies into a new Bitmap so the result no longer depends on the disposed stream.
    /// </summary>
    public static Image Image(string name) { using var s = Open(name); using var img = System.Drawing.Image.FromStream(s); return new Bitmap(img); }
    public static Icon Icon() { using var s = Open("crown.ico"); return new Icon(s); }
}
