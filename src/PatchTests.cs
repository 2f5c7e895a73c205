/*
 * Runs a sequence of updater scenarios offline and writes a JSON report of the named checks that
 * passed. A fake HTTP handler stands in for the patch feed. It serves a signed manifest for any
 * path ending in manifest.json and object bytes keyed by the last URL segment. It can also be
 * switched offline, made to flip every byte, or made to call back mid-download. Each scenario
 * builds a fresh install folder under a per-run fixture directory, drives PatchService through
 * Check, Install, Recover or RequireReady, and asserts on the files on disk. The first failed
 * check or unexpected success stops the run, its text goes into the report, and the method returns
 * 1; otherwise it returns 0.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace RalriRix;

/// <summary>Offline end-to-end updater verification against a loopback feed.</summary>
static class PatchTests {
    /// <summary>
    /// In-memory feed that answers requests without a network; scenarios set its fields before or
    /// between calls to the service.
    /// </summary>
    sealed class Feed : HttpMessageHandler {
        /// <summary>
        /// Signed manifest bytes returned for any request whose path ends in manifest.json; empty
        /// until Release fills it.
        /// </summary>
        public byte[] Manifest = [];
        /// <summary>
        /// Payloads keyed by content hash, which must equal the last URL segment of an object
        /// request.
        /// </summary>
        public Dictionary<string, byte[]> Objects = new();
        /// <summary>
        /// Counts object requests only, including ones that end in 404 or cancellation; tests use
        /// it to show that unchanged or cached files are not fetched again.
        /// </summary>
        public int Downloads;
        /// <summary>
        /// When set, every request throws HttpRequestException before anything is counted,
        /// simulating an unreachable service.
        /// </summary>
        public bool Offline;
        /// <summary>
        /// When set, served object bytes are flipped so their hash no longer matches the manifest;
        /// the stored bytes stay intact, so clearing the flag restores good downloads.
        /// </summary>
        public bool Corrupt;
        /// <summary>
        /// Hook run on each object request after the counter increments; the cancel scenario uses
        /// it to cancel the token mid-request.
        /// </summary>
        public Action? Downloading;

        protected override Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken ct) {
            // Honours a token that is already cancelled before the offline check or any counting.
            ct.ThrowIfCancellationRequested();
            if (Offline) throw new HttpRequestException("offline");
            byte[] bytes;
            if (request.RequestUri!.AbsolutePath.EndsWith("manifest.json")) bytes = Manifest;
            else {
                Downloads++;
                Downloading?.Invoke();
                // Checked again after the hook, so a cancellation fired by Downloading surfaces
                // within this same request.
                ct.ThrowIfCancellationRequested();
                string key = request.RequestUri.Segments[^1];
                // Unknown keys produce a 404 response rather than an exception.
                if (!Objects.TryGetValue(key, out bytes!))
                    return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
                // Builds a new array, so Objects keeps the good bytes; for example {4,5,6} is
                // served as {251,250,249}.
                if (Corrupt) bytes = bytes.Select(v => (byte)(v ^ 255)).ToArray();
            }
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) {
                Content = new ByteArrayContent(bytes)
            });
        }
    }

    /// <summary>
    /// Takes the report path; fixtures go in a patch-test-fixtures folder beside it under a fresh
    /// GUID, so runs never share directories, and they are left in place for the report's fixture
    /// entry.
    /// </summary>
    public static async Task<int> Run(string report) {
        var passed = new List<string>();
        string? fail = null;
        string home = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(report))!,
            "patch-test-fixtures", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        // One 2048-bit key signs every manifest in this run, and the channel receives only its
        // public half, so manifests signed here verify and anything altered after signing must
        // not.
        using var rsa = RSA.Create(2048);
        // Uses a loopback address; a copy of this channel with a public plain-http URL is expected
        // to make the PatchService constructor throw.
        var channel = new PatchChannel(
            "http://127.0.0.1:8766/manifest.json",
            rsa.ExportSubjectPublicKeyInfoPem(), 10, 1, false);
        // Records a named assertion or throws with its name, which ends the whole run through the
        // outer catch.
        void Check(string name, bool result) {
            if (!result) throw new Exception(name);
            passed.Add(name);
        }
        // Passes only if the action throws. Any exception type counts, so it shows that the
        // service refused but not why; returning normally throws and ends the run.
        async Task Reject(string name, Func<Task> action) {
            try {
                await action();
            } catch (Exception) {
                passed.Add(name);
                return;
            }
            throw new Exception(name + ": expected rejection");
        }
        // Same rule as Reject, for synchronous calls such as constructors, path validation and
        // RequireReady.
        void RejectSync(string name, Action action) {
            try {
                action();
            } catch (Exception) {
                passed.Add(name);
                return;
            }
            throw new Exception(name + ": expected rejection");
        }
        // Builds a feed with two files whose hashes, sizes and bytes all match, signed with the
        // run key. The release defaults to 10; passing 9 or 11 presents an older or newer release.
        Feed Release(long release = 10) {
            var feed = new Feed();
            var files = new List<PatchFile>();
            foreach (var item in new[] {
                ("GodsWar.exe", new byte[] { 4, 5, 6 }),
                ("Effect/new.gwo", new byte[] { 9, 8, 7 })
            }) {
                // The same hash serves as the manifest entry and the object key, so object
                // requests resolve against Objects.
                var hash = ClientServices.Hash(item.Item2);
                files.Add(new PatchFile(item.Item1, hash, item.Item2.Length));
                feed.Objects[hash] = item.Item2;
            }
            // The label follows the release number; for example, release 11 is named test-11.
            feed.Manifest = PatchPublisher.Sign(
                new PatchManifest(1, release, "test-" + release, files), rsa);
            return feed;
        }
        // Creates a game folder whose executable {1,2,3} differs from the feed's {4,5,6} and which
        // lacks Effect/new.gwo, so a plan against Release has two changes; config.ini and
        // test.sqlite3 are sentinels that must never change.
        string Install(string name) {
            string root = Path.Combine(home, name);
            Directory.CreateDirectory(root);
            File.WriteAllBytes(Path.Combine(root, "GodsWar.exe"), [1, 2, 3]);
            File.WriteAllText(Path.Combine(root, "config.ini"), "preserve settings");
            File.WriteAllText(Path.Combine(root, "test.sqlite3"), "preserve user data");
            return root;
        }
        try {
            // Normal install, incremental second check, and damaged-file recovery.
            {
                string root = Install("success");
                var feed = Release();
                using var patch = new PatchService(root, channel, feed, () => false);
                var plan = await patch.Check();
                // Expects two changes, the differing executable and the missing Effect file; the
                // sentinel files are not in the manifest.
                Check("detects only missing and changed files", plan.Changes.Count == 2);
                await patch.Install(plan);
                Check("downloaded bytes installed",
                    File.ReadAllBytes(Path.Combine(root, "GodsWar.exe"))
                        .SequenceEqual(new byte[] { 4, 5, 6 }) &&
                    File.Exists(Path.Combine(root, "Effect", "new.gwo")));
                // Exactly one backup of the replaced executable is expected; the new Effect file
                // had no earlier copy to back up.
                Check("backups kept", Directory.GetFiles(Path.Combine(root,
                    ".galnolio-update", "backup"), "GodsWar.exe", SearchOption.AllDirectories).Length == 1);
                Check("no settings or database changes",
                    File.ReadAllText(Path.Combine(root, "config.ini")) == "preserve settings" &&
                    File.ReadAllText(Path.Combine(root, "test.sqlite3")) == "preserve user data");
                var second = await patch.Check();
                // Downloads is still 2 from the first install, so the second check fetched no
                // objects.
                Check("second check needs no downloads", second.Changes.Count == 0 && feed.Downloads == 2);
                Check("successful transaction cleared", !patch.NeedsRecovery);
                // Throws, and so ends the run, if the service does not consider the folder ready
                // after a successful install.
                patch.RequireReady();
                // A one-byte file no longer matches its manifest hash, so exactly one change is
                // expected.
                File.WriteAllBytes(Path.Combine(root, "Effect", "new.gwo"), [0]);
                var repair = await patch.Check();
                Check("repair detects damaged current file", repair.Changes.Count == 1);
                await patch.Install(repair);
                // The count stays at 2, so the earlier verified download was reused instead of
                // requested again.
                Check("repair reuses verified download cache", feed.Downloads == 2);
            }
            // Malicious paths and unsigned feeds.
            foreach (string path in new[] {
                "../outside.exe", "Effect/../../outside", "Effect\\a.gwo",
                "/GodsWar.exe", "Effect/a.gwo:evil", "Effect/CON.gwo",
                "Effect/a. ", "config.ini", "test.sqlite3", "GalnolioLauncher/launcher-settings.json",
                "Effect/evil.ps1", "Characters/base/My project/Library/cache.gwo",
                "Localization/.svn/internal.dat", "Characters/source.cs"
            })
                RejectSync("reject path " + path,
                    () => PatchService.Safe(Path.Combine(home, "success"), path, true));
            // The with expression copies the channel with only its URL changed to a public
            // plain-http host, which the constructor must refuse.
            RejectSync("public unencrypted feed blocked",
                () => new PatchService(Path.Combine(home, "success"),
                    channel with { Url = "http://example.com/manifest.json" },
                    Release(), () => false));
            // Authentic signature wrapped around different content must fail.
            var tampered = Release();
            // Keeps the original signature but swaps the payload for base64 of {}, so verification
            // of the new payload must fail.
            var signed = JsonSerializer.Deserialize<SignedPatch>(tampered.Manifest, PatchService.Json)!;
            tampered.Manifest = JsonSerializer.SerializeToUtf8Bytes(
                signed with { Payload = Convert.ToBase64String("{}"u8) }, PatchService.Json);
            using (var badSignature = new PatchService(
                       Install("signature"), channel, tampered, () => false))
                await Reject("tampered manifest rejected", () => badSignature.Check());
            // Both cases are signed with the real key, so refusal must come from content rules:
            // two paths differing only in letter case, and an entry for the preserved config file.
            foreach (var (reason, files) in new[] {
                ("duplicate paths", new List<PatchFile> {
                    new("GodsWar.exe", new string('a', 64), 1),
                    new("godSwar.EXE", new string('b', 64), 1) }),
                ("protected config", new List<PatchFile> { new("config.ini", new string('a', 64), 1) })
            }) {
                // Release is used only for its objects; its manifest is replaced with the invalid
                // one.
                var feed = Release();
                feed.Manifest = PatchPublisher.Sign(
                    new PatchManifest(1, 10, reason, files), rsa);
                // The install folder is named after the reason with hyphens, for example
                // duplicate-paths.
                using var invalid = new PatchService(Install(reason.Replace(' ', '-')), channel,
                    feed, () => false);
                await Reject(reason + " rejected even when signed", () => invalid.Check());
            }
            {
                // Presents a correctly signed release 9, which the check must refuse as a
                // rollback.
                using var downgrade = new PatchService(Install("rollback-version"), channel,
                    Release(9), () => false);
                await Reject("release rollback rejected", () => downgrade.Check());
            }
            {
                // Forgery protection must persist across updater runs.
                string floor = Install("installed-floor");
                // Fully installs release 11 so that the folder records it as the installed
                // release.
                using (var first = new PatchService(floor, channel, Release(11), () => false))
                    await first.Install(await first.Check());
                // A separate instance sees only what the first left on disk, so refusing release
                // 10 shows the floor is persisted rather than held in memory.
                using var replay = new PatchService(floor, channel, Release(10), () => false);
                await Reject("signed release older than installed version rejected",
                    () => replay.Check());
            }
            {
                string root = Install("bad-file");
                var feed = Release();
                feed.Corrupt = true;
                using var patch = new PatchService(root, channel, feed, () => false);
                var plan = await patch.Check();
                // The flipped bytes fail hash verification, so the install must stop before
                // replacing any file.
                await Reject("corrupt payload blocked", () => patch.Install(plan));
                Check("corrupt download preserves original", File.ReadAllBytes(Path.Combine(root,
                    "GodsWar.exe")).SequenceEqual(new byte[] { 1, 2, 3 }) && !patch.NeedsRecovery);
                // Reuses the same plan once corruption is off; a clean check afterwards shows the
                // install completed.
                feed.Corrupt = false;
                await patch.Install(plan);
                Check("retry succeeds after corrupt download",
                    (await patch.Check()).Changes.Count == 0);
            }
            {
                // Cancellation after a verified download must leave the game untouched.
                string root = Install("cancel");
                var feed = Release();
                using var cancel = new CancellationTokenSource();
                using (var patch = new PatchService(root, channel, feed, () => false)) {
                    var plan = await patch.Check();
                    // Set after Check, so only Install's object requests trigger it; the first one
                    // cancels the token and Feed then throws.
                    feed.Downloading = cancel.Cancel;
                    await Reject("download cancellation handled",
                        () => patch.Install(plan, null, cancel.Token));
                    Check("cancel preserves original files",
                        File.ReadAllBytes(Path.Combine(
                            root, "GodsWar.exe")).SequenceEqual(new byte[] { 1, 2, 3 }) &&
                        !patch.NeedsRecovery);
                }
            }
            {
                // A live launch must block any file replacement.
                bool running = true;
                string root = Install("running");
                // The service reads this delegate, and true simulates a running game.
                using var patch = new PatchService(root, channel, Release(), () => running);
                var plan = await patch.Check();
                await Reject("running game blocks install", () => patch.Install(plan));
                Check("running game unchanged", File.ReadAllBytes(
                    Path.Combine(root, "GodsWar.exe")).SequenceEqual(new byte[] { 1, 2, 3 }));
            }
            {
                string root = Install("rollback");
                using var patch = new PatchService(root, channel, Release(), () => false);
                var plan = await patch.Check();
                // The hook throws an IOException when called with 1, so the install fails partway
                // and must roll back.
                patch.AfterApply = i => { if (i == 1) throw new IOException("injected disk failure"); };
                await Reject("mid-install failure reported", () => patch.Install(plan));
                // The Effect file was new; the executable existed and must be restored.
                Check("mid-install failure restores originals and removes new file",
                    File.ReadAllBytes(Path.Combine(root, "GodsWar.exe"))
                        .SequenceEqual(new byte[] { 1, 2, 3 }) &&
                    !File.Exists(Path.Combine(root, "Effect", "new.gwo")) &&
                    !patch.NeedsRecovery);
            }
            {
                // An edit newer than the manifest must survive update/rollback.
                string root = Install("changed");
                using var patch = new PatchService(root, channel, Release(), () => false);
                var plan = await patch.Check();
                // The edit comes after planning, and {55} matches neither the old nor the new
                // bytes, so the install must refuse rather than overwrite it.
                File.WriteAllBytes(Path.Combine(root, "GodsWar.exe"), [55]);
                await Reject("edit during update not overwritten", () => patch.Install(plan));
                Check("newer local edit preserved",
                    File.ReadAllBytes(Path.Combine(root, "GodsWar.exe")).SequenceEqual(new byte[] { 55 }));
            }
            // Simulates a restart with a journal left on disk, a backup of {1,2,3} and a live file
            // of {4,5,6}. An Applying journal must roll back to the backup; a Committed one must
            // keep the new bytes.
            foreach (string phase in new[] { "Applying", "Committed" }) {
                string root = Install("restart-" + phase);
                string work = Path.Combine(root, ".galnolio-update");
                Directory.CreateDirectory(Path.Combine(work, "backup", "saved"));
                File.WriteAllBytes(Path.Combine(work, "backup", "saved", "GodsWar.exe"), [1, 2, 3]);
                File.WriteAllBytes(Path.Combine(root, "GodsWar.exe"), [4, 5, 6]);
                // The backup entry holds the path, the hash before and after replacement, and the
                // backup location relative to the work folder.
                var journal = new PatchJournal(phase, 10, "test", new() {
                    new PatchBackup("GodsWar.exe", ClientServices.Hash([1, 2, 3]),
                        ClientServices.Hash([4, 5, 6]), "backup/saved/GodsWar.exe")
                });
                File.WriteAllBytes(Path.Combine(work, "journal.json"),
                    JsonSerializer.SerializeToUtf8Bytes(journal, PatchService.Json));
                using var recovered = new PatchService(root, channel, Release(), () => false);
                // While the journal is pending, RequireReady must throw before Recover runs.
                RejectSync(phase + " pending journal blocks Play", recovered.RequireReady);
                recovered.Recover();
                Check(phase + " recovery after restart", File.ReadAllBytes(
                    Path.Combine(root, "GodsWar.exe")).SequenceEqual(
                        (phase == "Applying" ? new byte[] { 1, 2, 3 } : new byte[] { 4, 5, 6 })) &&
                    !recovered.NeedsRecovery);
            }
            {
                // Only one updater transaction may own a launcher directory.
                string root = Install("lock");
                string work = Path.Combine(root, ".galnolio-update");
                Directory.CreateDirectory(work);
                // FileShare.None holds an exclusive handle for the rest of the block, so a second
                // service must fail when it checks.
                using var lockFile = new FileStream(Path.Combine(work, "lock"), FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None);
                {
                    // The inner scope disposes the second service while the lock handle is still
                    // open.
                    using var second = new PatchService(root, channel, Release(), () => false);
                    await Reject("second updater cannot run concurrently", () => second.Check());
                }
            }
            {
                var feed = Release();
                // Every request throws, including the manifest fetch, so Check must fail.
                feed.Offline = true;
                using var patch = new PatchService(Install("offline"), channel, feed, () => false);
                await Reject("unavailable service reported without replacing files",
                    () => patch.Check());
            }
            {
                string root = Install("linked");
                // Makes Effect a symbolic link to another install, which the check must refuse to
                // follow.
                Directory.CreateSymbolicLink(
                    Path.Combine(root, "Effect"), Path.Combine(home, "success"));
                using var patch = new PatchService(root, channel, Release(), () => false);
                await Reject("linked asset directory rejected", () => patch.Check());
            }
            // Further suites share the fixture folder and this Check, so their passes are counted
            // in the same report and their failures stop the run.
            await PublisherConcurrencyTests.Run(home, Check);
            ReviewedPublisherTests.Run(home, Check);
            await ReviewedConsumerTests.Run(home, Check);
            await TrustedManifestTests.Run(home, Check);
            await PlayLeaseTests.Run(home, Check);
            CriticalPlayTests.Run(home, Check);
            await RecoveryEntryTests.Run(home, Check);
        } catch (Exception ex) {
            // The full exception text, including the stack trace, goes into the report; only the
            // first failure is recorded.
            fail = ex.ToString();
        } finally {
            // Written in finally so a report exists whether the run passed or failed; passed
            // counts the names recorded before any failure.
            File.WriteAllText(report,
                JsonSerializer.Serialize(new { ok = fail == null, passed = passed.Count, names = passed, error = fail, fixture = home }, PatchService.Json));
        }
        // The exit code mirrors the report: 0 when no failure was recorded, 1 otherwise.
        return fail == null ? 0 : 1;
    }
}
