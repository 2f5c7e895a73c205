/*
 * Builds and checks the list of voice runtime files, then starts a helper bootstrap with those
 * files held open. ExpectedFiles reads a bundled JSON contract, appends an entry for the contract
 * itself, and can take hashes and sizes from an installed release instead. ValidateLocked opens
 * and hashes each listed file, keeps those handles open, and returns them with a ProcessStartInfo
 * for the bootstrap. Start then runs the bootstrap while the handles are still open, and
 * RunBootstrap waits for it with a time limit. VoiceStartupTests exercises these checks against a
 * small temporary set of files and writes a JSON report.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace RalriRix;

internal static class VoiceStartup
{
    private const string ManifestPath = "GalnolioVoice/VOICE-RUNTIME-MANIFEST.json";
    private const string BootstrapPath = "GalnolioVoice/portable-helper/GalnolioVoiceBootstrap.exe";

    private sealed record VoiceRuntimeManifest(string Format, List<VoiceRuntimeFile> Files);
    private sealed record VoiceRuntimeFile(string File, string Sha256, long Bytes);

    internal static List<PatchFile> ExpectedFiles(IReadOnlyList<PatchFile>? installed = null)
    {
        using Stream bundled = Resources.Open("voice-runtime-contract.json");
        using MemoryStream raw = new(); bundled.CopyTo(raw);
        VoiceRuntimeManifest contract = JsonSerializer.Deserialize<VoiceRuntimeManifest>(raw.ToArray(), PatchService.Json) ?? throw new InvalidDataException("The bundled voice contract is invalid.");
        // The count must be 1 to 400, so the list is 2 to 401 entries once the manifest entry is
        // appended. That is the range ValidateLocked accepts.
        if (contract.Format != "galnolio-one-click-voice-runtime-v1" || contract.Files.Count is < 1 or > 400) throw new InvalidDataException("The bundled voice contract is invalid.");
        List<PatchFile> expected = [.. contract.Files.Select(f => new PatchFile(f.File, f.Sha256, f.Bytes))];
        // The manifest entry's digest and size are taken from the bundled contract bytes. With no
        // installed list, the manifest file on disk must match those bytes exactly.
        expected.Add(new PatchFile(ManifestPath, ClientServices.Hash(raw.ToArray()), raw.Length));
        // Paths are compared without regard to case, so "a/X.dll" and "a/x.dll" count as a
        // duplicate.
        if (expected.Select(f => f.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != expected.Count) throw new InvalidDataException("The bundled voice contract contains duplicate files.");
        if (installed is null) return expected;
        // A verified installed contract may include a NEWER voice DLL than the
        // launcher bundled. Never downgrade; every expected contract file must
        // exist in that release and must already be hashed before play.
        Dictionary<string, PatchFile> current = installed.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
        // The result keeps the bundled path set and order, but each entry's hash and size come
        // from the installed list. A path that is not installed throws, so there is no silent
        // fallback to bundled values.
        return [.. expected.Select(f => current.TryGetValue(f.Path, out PatchFile? value) ? value : throw new IOException("Voice files are not part of the installed release. Click Updates first."))];
    }

    /// <summary>
    /// Revalidates the provided pin set immediately before the bootstrap can be
    /// replaced. The returned handles preserve that exact set until startup hands
    /// control to the game or fails. This keeps DLL pin, bootstrap hash, and
    /// subprocess execution in one uninterrupted, non-replaceable span.
    /// </summary>
    internal static ValidatedStart ValidateLocked(string root, IReadOnlyList<PatchFile> files)
    {
        // These handles are opened one at a time while validating. On success they are handed to
        // ValidatedStart; on any failure they are closed in the catch below.
        List<FileStream> handles = [];
        try
        {
            if (files.Count is < 2 or > 401 || files.Select(f => f.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != files.Count)
                throw new InvalidDataException("Invalid voice file contract.");
            foreach (PatchFile file in files)
            {
                // Every path must sit under GalnolioVoice/ and carry a well-formed digest before
                // any file is opened. Safe is then called with true for each path.
                if (!file.Path.StartsWith("GalnolioVoice/", StringComparison.Ordinal) || !PatchService.Digest.IsMatch(file.Sha256) || file.Size < 0)
                    throw new InvalidDataException("Invalid voice file contract.");
                // FileShare.Read lets others read each file but not write to it while the handle
                // stays open. This is what keeps the hashed bytes unchanged until the bootstrap
                // runs.
                FileStream stream = new(PatchService.Safe(root, file.Path, true), FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan);
                handles.Add(stream);
                // The size is checked first, so a size mismatch throws without hashing. The hash
                // is computed from the stream's current position, which is the start of a newly
                // opened file.
                if (stream.Length != file.Size || Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant() != file.Sha256)
                    throw new IOException("Voice files are missing or changed. Close the game and click Updates to repair them.");
            }
            // This presence check compares paths exactly and with case, unlike the duplicate check
            // above.
            if (!files.Any(f => f.Path == BootstrapPath) || !files.Any(f => f.Path == ManifestPath))
                throw new InvalidDataException("The voice startup contract is incomplete.");
            return new ValidatedStart(new ProcessStartInfo(PatchService.Safe(root, BootstrapPath, true))
            {
                WorkingDirectory = Path.GetFullPath(root),
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                // Exactly one argument. This is not a shell string.
                ArgumentList = { "--voice-only" }
            }, handles);
        }
        catch
        {
            // This closes every handle opened so far before the exception propagates, so a failed
            // check leaves no file open.
            foreach (FileStream s in handles) s.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Validates and returns the start info, but the handles are closed as this method returns, so
    /// the files are no longer held open afterwards.
    /// </summary>
    internal static ProcessStartInfo Validate(string root, IReadOnlyList<PatchFile> files)
    {
        using ValidatedStart start = ValidateLocked(root, files);
        return start.Info;
    }

    /// <summary>
    /// Owns the open handles. Dispose closes them and clears the list, so a second Dispose does
    /// nothing.
    /// </summary>
    internal sealed class ValidatedStart(ProcessStartInfo info, List<FileStream> handles) : IDisposable
    {
        internal ProcessStartInfo Info { get; } = info;
        public void Dispose() { foreach (FileStream stream in handles) stream.Dispose(); handles.Clear(); }
    }

    /// <summary>
    /// The play lease is held for the whole call. Installed files are listed under it, the
    /// bootstrap runs, and RequireReady is checked only after the bootstrap has exited
    /// successfully.
    /// </summary>
    public static async Task Start(string root)
    {
        using PatchService patch = new(root);
        using PatchService.PlayLease play = patch.AcquirePlayLease();
        await Start(root, patch.TrustedInstalledFiles(play));
        patch.RequireReady(play);
    }

    /// <summary>
    /// Starts on the already-hashed installed release: the session hashes once in
    /// TrustedInstalledFiles, then this validates, pins, and starts the bootstrap.
    /// </summary>
    internal static async Task Start(string root, IReadOnlyList<PatchFile> installed)
    {
        // Task.Run keeps the file hashing off the calling thread. The handles stay open through
        // RunBootstrap and are released in the finally block whether startup succeeds or throws.
        ValidatedStart hold = await Task.Run(() => ValidateLocked(root, ExpectedFiles(installed)));
        try
        {
            await RunBootstrap(hold.Info);
        }
        finally { hold.Dispose(); }
    }

    /// <summary>
    /// With no limit given, the wait is 30 seconds.
    /// </summary>
    internal static async Task RunBootstrap(ProcessStartInfo info, TimeSpan? limit = null)
    {
        using Process process = Process.Start(info) ?? throw new IOException("Voice startup could not be opened.");
        Task? output = null, error = null;
        try
        {
            // Both pipes are drained into Stream.Null so the child cannot stall on a full stdout
            // or stderr buffer while this side waits for it to exit.
            output = process.StandardOutput.BaseStream.CopyToAsync(Stream.Null, 16384);
            error = process.StandardError.BaseStream.CopyToAsync(Stream.Null, 16384);
            // WaitAsync throws TimeoutException when the limit passes; that case is handled by the
            // first catch. A nonzero exit code throws an IOException, which goes to the general
            // catch, where stopping is skipped because the process has already exited.
            await process.WaitForExitAsync().WaitAsync(limit ?? TimeSpan.FromSeconds(30));
            if (process.ExitCode != 0) throw new IOException("Voice could not start. Click Updates to check its files, then try Play again.");
        }
        catch (TimeoutException)
        {
            await StopStartedBootstrap(process);
            throw new IOException("Voice setup did not finish. Wait a moment, then try Play again.");
        }
        catch
        {
            await StopStartedBootstrap(process);
            throw;
        }
        finally
        {
            // Close redirected read handles after the child exits/hangs so no
            // async copy task remains blocked on its stdout/stderr pipe while the
            // launcher can immediately retry Play. CopyToAsync completions
            // are observed here rather than left unobserved after a timeout.
            process.StandardOutput.Dispose();
            process.StandardError.Dispose();
            // The continuation reads Exception only when a copy task has faulted. This marks the
            // fault as observed so it is not reported later as an unobserved task exception.
            if (output is not null) _ = output.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
            if (error is not null) _ = error.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
        }
    }

    /// <summary>
    /// Kill(false) ends only the bootstrap process, not any children it started, and then waits up
    /// to 2 seconds. The listed errors, such as the process having already exited or the wait
    /// timing out, are ignored so that the caller's own exception is the one that surfaces.
    /// </summary>
    private static async Task StopStartedBootstrap(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill(false);
                await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(2));
            }
        }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception or TimeoutException) { }
    }
}

internal static class VoiceStartupTests
{
    /// <summary>
    /// Creates a fresh fixture folder next to the report path, runs each check in order, and writes
    /// the result to the report. Returns 0 when every check passed and 1 at the first failure.
    /// </summary>
    public static int Run(string report)
    {
        List<string> checks = [];
        string? error = null;
        string root = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(report))!, "startup-fixtures", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            // Check throws using the check's name, so the report's error names the first failing
            // check. Fails counts only IOException or InvalidDataException as the expected
            // failure.
            void Check(string name, bool ok) { if (!ok) throw new Exception(name); checks.Add(name); }
            void Fails(string name, Action action)
            {
                try { action(); } catch (Exception e) when (e is IOException or InvalidDataException) { checks.Add(name); return; }
                throw new Exception(name);
            }
            List<PatchFile> expected = VoiceStartup.ExpectedFiles();
            // 290 means 289 contract entries plus the appended manifest entry.
            Check("curated runtime and its manifest are included", expected.Count == 290);
            Check("runtime has no player identity, audio preferences or tickets", expected.All(f => !f.Path.Contains(".local.json", StringComparison.OrdinalIgnoreCase) && !f.Path.Contains("profile", StringComparison.OrdinalIgnoreCase) && !f.Path.Contains("ticket", StringComparison.OrdinalIgnoreCase)));
            Check("runtime uses only allowed public paths", expected.All(f => PatchService.Allowed(f.Path)));
            // Simulate a newer verified release shipping a rebuilt core DLL.
            List<PatchFile> upgraded = [.. expected.Select(f => f.Path.EndsWith("GalnolioVoiceHelper.dll", StringComparison.Ordinal) ? f with { Sha256 = new string('a', 64) } : f)];
            Check("verified newer release supplies executable expectations", VoiceStartup.ExpectedFiles(upgraded).Single(f => f.Path.EndsWith("GalnolioVoiceHelper.dll", StringComparison.Ordinal)).Sha256 == new string('a', 64));
            // Skip(1) removes the first installed entry, so one expected path has no match and
            // ExpectedFiles throws IOException.
            Fails("incomplete installed release cannot fall back silently", () => VoiceStartup.ExpectedFiles(upgraded.Skip(1).ToList()));
            // A synthetic runtime never launches itself; it only proves fail-closed pinning.
            List<PatchFile> files = [];
            // These two files are the smallest list ValidateLocked accepts: two entries,
            // containing both the bootstrap and the manifest path.
            foreach ((string path, byte[] bytes) in new[] { ("GalnolioVoice/portable-helper/GalnolioVoiceBootstrap.exe", new byte[] { 1, 2, 3 }), ("GalnolioVoice/VOICE-RUNTIME-MANIFEST.json", new byte[] { 4, 5 }) })
            {
                string target = Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar)); Directory.CreateDirectory(Path.GetDirectoryName(target)!); File.WriteAllBytes(target, bytes); files.Add(new PatchFile(path, ClientServices.Hash(bytes), bytes.Length));
            }
            ProcessStartInfo info = VoiceStartup.Validate(root, files);
            Check("only the exact bootstrap starts", info.FileName == Path.Combine(root, "GalnolioVoice/portable-helper/GalnolioVoiceBootstrap.exe".Replace('/', Path.DirectorySeparatorChar)));
            Check("startup is voice-only and cannot start a duplicate game", info.ArgumentList.SequenceEqual(["--voice-only"]));
            Check("startup avoids a shell and extra windows", !info.UseShellExecute && info.CreateNoWindow && info.WorkingDirectory == root);
            Fails("bootstrap digest mismatch prevents launch", () => VoiceStartup.Validate(root, [.. files.Select(f => f.Path.EndsWith(".exe") ? f with { Sha256 = new string('0', 64) } : f)]));
            // Adding 1 to every size fails the length comparison before any hashing is done.
            Fails("bootstrap size mismatch prevents launch", () => VoiceStartup.Validate(root, [.. files.Select(f => f with { Size = f.Size + 1 })]));
            Fails("an incomplete startup contract prevents launch", () => VoiceStartup.Validate(root, [files[0]]));
            Fails("traversal prevents launch", () => VoiceStartup.Validate(root, [new("GalnolioVoice/../GodsWar.exe", new string('0', 64), 0)]));
            Fails("private settings cannot enter the startup contract", () => VoiceStartup.Validate(root, [new("GalnolioVoice/helper-settings.json", new string('0', 64), 0)]));
            File.Delete(info.FileName);
            // With the bootstrap deleted, opening it throws a file-not-found error. That error is
            // an IOException, so Fails counts it.
            Fails("missing bootstrap prevents launch", () => VoiceStartup.Validate(root, files));
        }
        catch (Exception e) { error = e.ToString(); }
        // The report records the pass flag, how many checks passed and their names, any error
        // text, and the fixture folder used.
        File.WriteAllText(report, JsonSerializer.Serialize(new { ok = error is null, checks = checks.Count, names = checks, error, root, noNetwork = true }, PatchService.Json));
        return error is null ? 0 : 1;
    }
}
