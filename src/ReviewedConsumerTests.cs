/*
 * Runs the patch consumer end to end against an in-memory signed feed and reports each expectation
 * through the Check callback. Run creates a throwaway RSA key and a channel that trusts it. For
 * each scenario it builds a game folder with MakeGame and a Feed whose manifest Make signs, then
 * drives PatchService through Check, Install and Recover and inspects the files on disk and
 * Feed.Downloads. Several scenarios reuse one folder, so the baseline installs must run before the
 * downgrade check that depends on them.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RalriRix;
internal static class ReviewedConsumerTests {
    /// <summary>
    /// Check receives a scenario name and whether it passed. Every scenario works under a
    /// reviewed-consumer subfolder of home.
    /// </summary>
    public static async Task Run(string home, Action<string, bool> Check) {
        using RSA key = RSA.Create(2048); string area = Path.Combine(home, "reviewed-consumer");
        Directory.CreateDirectory(area);
        // Test channel that trusts only the throwaway key, so manifests signed by Make pass
        // signature checks. Requests are answered by the Feed handler passed to each service,
        // which looks only at the final URL segment.
        PatchChannel signed = new("http://127.0.0.1:8766/manifest.json", key.ExportSubjectPublicKeyInfoPem(), 2026110301, 2, true);
        PatchChannel cfg = PatchService.LoadChannel();
        Check("embedded production channel requires format2 and protects local edits", cfg.MinimumFormat == 2 && cfg.ProtectLocalEdits);
        Check("embedded release floor is at least the genuinely published baseline", cfg.MinimumRelease >= 2026110102L);
        // The record copy swaps in only the fixture key, so the embedded format and
        // edit-protection settings are exercised with fixture-signed manifests.
        PatchChannel ch = cfg with { PublicKey = key.ExportSubjectPublicKeyInfoPem() };
        using (var dFormat = new PatchService(MakeGame(area, "production-format-mode"), ch, Make(2026110301, null, format: 1), () => false))
            await Assert("actual embedded minimum format rejects fixture-signed legacy schema", () => dFormat.Check(null, default));
        PatchPlan plan;
        // Make is given no prior hash list here, so the folder's existing 1,2,3 executable bytes
        // are unknown to the manifest and should be flagged as a local edit.
        Feed local = Make(2026110301);
        using (var dLocal = new PatchService(MakeGame(area, "production-local-mode"), ch, local, () => false)) {
            plan = await dLocal.Check(null, default); Check("actual embedded edit protection marks unknown prior bytes", plan.Changes.Any(c => c.LocalEdit));
            // The last Install argument is false, the non-repair path, which must throw while the
            // plan still holds a flagged local edit.
            await Assert("actual embedded protection rejects default install before download", () => dLocal.Install(plan, null, default, false));
            Check("actual embedded protection leaves object download count zero", local.Downloads == 0);
        }
        string game = MakeGame(area, "signed-bootstrap");
        // The prior list holds the hash of 1,2,3, exactly what MakeGame writes, so the existing
        // executable counts as a known release rather than an edit.
        Feed simple = Make(2026110301, null, [ClientServices.Hash(new byte[] { 1, 2, 3 })]);
        using (var d = new PatchService(game, signed, simple, () => false)) {
            plan = await d.Check(null, default);
            Check("signed reviewed prior authorizes known legacy bytes", plan.Changes.All(c=>!c.LocalEdit));
            await d.Install(plan,null,default,false);
            var installed = JsonSerializer.Deserialize<InstalledPatch>(File.ReadAllBytes(Path.Combine(game, ".galnolio-update/installed.json")), PatchService.Json);
            // Make always signs two rows, the executable and Effect/new.gwo, so a count of 2 means
            // every manifest row was recorded.
            Check("installed state records all verified release files", installed?.Files?.Count == 2 && installed.Files.Any(f => f.Path == "Effect/new.gwo"));
            Check("update preserves player preferences and private profile", File.ReadAllText(Path.Combine(game, "config.ini")) == "private preferences" && File.ReadAllText(Path.Combine(game, "Localization/en_us/Settings/User/profile.ini")) == "private profile");
        }
        // Release 2026110302 ships 7,7,7 without a prior list. The previous install's recorded
        // file set is expected to vouch for the current bytes.
        Feed baseline = Make(2026110302, new byte[] { 7, 7, 7 });
        using (var d = new PatchService(game, signed, baseline, () => false)) {
            plan = await d.Check(null, default); Check("verified full baseline authorizes next release without prior list", plan.Changes.All(c=>!c.LocalEdit));
            await d.Install(plan, null, default, false);
        }
        // After the installed release has advanced, a signed manifest of the same
        // release with an older file set must not be offered.
        Feed downgradeSet = Make(2026110302); using (var downgradeServices = new PatchService(game, signed, downgradeSet, () => false))
            await Assert("signed same-release older file set cannot downgrade verified baseline", () => downgradeServices.Check(null, default));
        // The executable must still be 7,7,7 from the later release, and no object may have been
        // fetched.
        Check("same-release conflict downloads no objects", downgradeSet.Downloads == 0 && File.ReadAllBytes(Path.Combine(game, "GodsWar.exe")).SequenceEqual(new byte[] { 7, 7, 7 }));

        string planGame = MakeGame(area, "unreleased-local");
        // 55,55,55 matches neither the prior hash nor the target 4,5,6, so it counts as an
        // unreleased edit.
        File.WriteAllBytes(Path.Combine(planGame, "GodsWar.exe"), new byte[] { 55, 55, 55 });
        Feed planFeed = Make(2026110301, null, [ClientServices.Hash(new byte[] { 1, 2, 3 })]);
        using (var planServices = new PatchService(planGame, signed, planFeed, () => false)) {
            var earlyPlan = await planServices.Check(null, default);
            Check("preexisting unreleased edit listed concretely", earlyPlan.Changes.Single(c => c.File.Path == "GodsWar.exe").LocalEdit);
            await Assert("unknown local edit rejected before download", () => planServices.Install(earlyPlan, null, default, false));
            Check("rejected unknown edit downloads no objects and preserves bytes", planFeed.Downloads == 0 && File.ReadAllBytes(Path.Combine(planGame, "GodsWar.exe")).SequenceEqual(new byte[] { 55, 55, 55 }));
            // Passing true takes the explicit repair path. The check below expects the target
            // bytes in place and the 55s kept in a backup.
            await planServices.Install(earlyPlan, null, default, true);
            Check("explicit reviewed Repair can restore unknown file with backup", File.ReadAllBytes(Path.Combine(planGame, "GodsWar.exe")).SequenceEqual(new byte[] { 4, 5, 6 }) && Directory.GetFiles(Path.Combine(planGame, ".galnolio-update/backup"), "GodsWar.exe", SearchOption.AllDirectories).Any(b => File.ReadAllBytes(b).SequenceEqual(new byte[] { 55, 55, 55 })));
        }
        string postGame = MakeGame(area, "changed-after-check");
        Feed postFeed = Make(2026110301, null, [ClientServices.Hash(new byte[] { 1, 2, 3 })]);
        using (var postServices = new PatchService(postGame, signed, postFeed, () => false)) {
            // The file is edited after Check, so Install has to re-read the disk rather than trust
            // the plan before downloading.
            var postPlan = await postServices.Check(null, default); File.WriteAllBytes(Path.Combine(postGame, "GodsWar.exe"), new byte[] { 8, 8, 8 });
            await Assert("postcheck newer edit rejected before download", () => postServices.Install(postPlan, null, default, false));
            Check("postcheck rejection has zero object downloads", postFeed.Downloads == 0);
        }

        // With the executable deleted, there are no local bytes to protect, so even without a
        // prior list nothing should be flagged.
        string restoreGame = MakeGame(area, "missing-restore"); File.Delete(Path.Combine(restoreGame, "GodsWar.exe"));
        Feed restoreFeed = Make(2026110301);
        using (var d = new PatchService(restoreGame, signed, restoreFeed, () => false)) {
            var restore = await d.Check(null, default);
            Check("missing files can restore without conflict", restore.Changes.All(c=>!c.LocalEdit));
            await d.Install(restore, null, default, false);
        }

        string lockedGame = MakeGame(area, "locked-runtime");
        Feed lockedFeed = Make(2026110301, null, [ClientServices.Hash(new byte[] { 1, 2, 3 })]);
        using (var locked = new PatchService(lockedGame, signed, lockedFeed, () => false)) {
            var target = await locked.Check(null, default);
            // The handle permits only reads by others, so Install cannot write the target and must
            // detect this before any object request.
            using (FileStream gameLock = File.Open(Path.Combine(lockedGame, "GodsWar.exe"), FileMode.Open, FileAccess.Read, FileShare.Read))
                await Assert("loaded game or voice file rejected before download", () => locked.Install(target, null, default, false));
            Check("locked target has zero object downloads", lockedFeed.Downloads == 0);
        }

        Feed oldFormat = Make(2026110301, format: 1);
        using (var d = new PatchService(MakeGame(area, "format1-denied"), signed, oldFormat, () => false)) await Assert("production minimum format2 rejects otherwise signed format1", () => d.Check(null, default));
        Check("format rejection downloads no objects", oldFormat.Downloads == 0);
        // Entries in the signed prior list must be digests. A non-hash string fails at Check.
        Feed badPrior = Make(2026110301, previous: ["not-a-digest"]);
        using (var d = new PatchService(MakeGame(area, "bad-prior"), signed, badPrior, () => false)) await Assert("invalid signed bootstrap hash list rejected", () => d.Check(null, default));

        // User settings, voice-helper settings and experimental character data must be refused
        // even when they arrive in a correctly signed manifest.
        string[] protectedFiles = ["Localization/en_us/Settings/User/user.xml", "GalnolioVoice/helper-settings.json", "Characters_New/base/experimental.jcs"];
        foreach (string protectedFile in protectedFiles) {
            Feed protectedFeed = Make(2026110301);
            // The default envelope is replaced by a one-row manifest that targets only the
            // protected path.
            protectedFeed.Envelope = PatchPublisher.Sign(new PatchManifest(2, 2026110301, "private", [new(protectedFile, ClientServices.Hash(new byte[] { 1 }), 1, null)]), key);
            // A GUID-named folder gives each loop iteration a fresh game directory.
            string protectedGame = MakeGame(area, "protected-" + Guid.NewGuid().ToString("N"));
            using var d = new PatchService(protectedGame, signed, protectedFeed, () => false);
            await Assert("consumer rejects signed protected path " + protectedFile, () => d.Check(null, default));
        }

        // Installs release 2026110301 first, so a full verified baseline exists for the next step.
        string full = MakeGame(area, "full-baseline-guard");
        Feed fullBase = Make(2026110301, null, [ClientServices.Hash(new byte[] { 1, 2, 3 })]);
        using (var fullServices = new PatchService(full, signed, fullBase, () => false)) {
            var fullPlan = await fullServices.Check(null, default); await fullServices.Install(fullPlan, null, default, false);
        }
        Feed fullNext = Make(2026110302);
        // The next release changes only Effect/new.gwo, to 2,2,2. Its executable row stays 4,5,6,
        // identical to the installed baseline.
        byte[] second = { 2, 2, 2 }; string secondHash = ClientServices.Hash(second); fullNext.Objects[secondHash] = second;
        fullNext.Envelope = PatchPublisher.Sign(new PatchManifest(2, 2026110302, "second", [new("GodsWar.exe", ClientServices.Hash(new byte[] { 4, 5, 6 }), 3, null), new("Effect/new.gwo", secondHash, 3, null)]), key);
        using (var d = new PatchService(full, signed, fullNext, () => false)) {
            plan = await d.Check(null, default);
            // AfterApply runs after the changed file is written and corrupts the untouched
            // executable. Verification must cover every manifest row, not just the changed one,
            // and so must fail.
            d.AfterApply = n => File.WriteAllBytes(Path.Combine(full, "GodsWar.exe"), new byte[] { 6, 6, 6 });
            await Assert("unchanged-file edit blocks full release advancement", () => d.Install(plan, null, default, false));
            var old = JsonSerializer.Deserialize<InstalledPatch>(File.ReadAllBytes(Path.Combine(full, ".galnolio-update/installed.json")), PatchService.Json);
            // After the failure, installed.json must still name the old release, the edited
            // executable must stay 6,6,6, and Effect/new.gwo must be back at 9,8,7.
            Check("full verification failure preserves old release and unrelated local edit", old!.Release == 2026110301 && File.ReadAllBytes(Path.Combine(full, "GodsWar.exe")).SequenceEqual(new byte[] { 6, 6, 6 }) && File.ReadAllBytes(Path.Combine(full, "Effect/new.gwo")).SequenceEqual(new byte[] { 9, 8, 7 }));
        }

        // Builds the state of an install that was interrupted after commit. The journal lists both
        // rows, but the folder's executable is still MakeGame's 1,2,3, not the listed 4,5,6.
        string fullRecovery = MakeGame(area, "committed-full-recovery");
        Directory.CreateDirectory(Path.Combine(fullRecovery, "Effect"));
        File.WriteAllBytes(Path.Combine(fullRecovery, "Effect/new.gwo"), new byte[] { 9, 8, 7 });
        string recoveryState = Path.Combine(fullRecovery, ".galnolio-update"); Directory.CreateDirectory(recoveryState);
        var recoveryFiles = new List<PatchFile> { new("GodsWar.exe", ClientServices.Hash(new byte[] { 4, 5, 6 }), 3, null), new("Effect/new.gwo", ClientServices.Hash(new byte[] { 9, 8, 7 }), 3, null) };
        var recoveryJournal = new PatchJournal("Committed", 2026110301, "test", [new PatchBackup("Effect/new.gwo", null, ClientServices.Hash(new byte[] { 9, 8, 7 }), "backup/fixture/Effect/new.gwo")], recoveryFiles, null);
        File.WriteAllBytes(Path.Combine(recoveryState, "journal.json"), JsonSerializer.SerializeToUtf8Bytes(recoveryJournal, PatchService.Json));
        using (var d = new PatchService(fullRecovery, signed, Make(2026110301), () => false)) {
            // Recover is synchronous. Task.Run wraps it so Assert can await it and catch its
            // exception.
            await Assert("committed restart verifies full manifest not only changed rows", () => Task.Run(d.Recover));
            Check("incomplete full recovery keeps journal and does not invent installed release", d.NeedsRecovery && !File.Exists(Path.Combine(recoveryState, "installed.json")));
            // Once the executable matches its row, a second Recover must succeed, clear the
            // journal and write installed.json with both rows.
            File.WriteAllBytes(Path.Combine(fullRecovery, "GodsWar.exe"), new byte[] { 4, 5, 6 });
            d.Recover();
            Check("correct complete restart records full verified baseline", !d.NeedsRecovery && JsonSerializer.Deserialize<InstalledPatch>(File.ReadAllBytes(Path.Combine(recoveryState, "installed.json")), PatchService.Json)!.Files?.Count == 2);
        }

        // Builds a feed whose objects are keyed by content hash. The executable row defaults to
        // 4,5,6 and Effect/new.gwo is always 9,8,7. The prior list is attached only to the
        // executable row, and format sets the schema number that Check validates.
        Feed Make(long release, byte[]? game = null, List<string>? previous = null, int format = 2) { Feed f = new(); game ??= new byte[] { 4, 5, 6 }; string gh = ClientServices.Hash(game), vh = ClientServices.Hash(new byte[] { 9, 8, 7 }); f.Objects[gh] = game; f.Objects[vh] = [9, 8, 7]; var files = new List<PatchFile> { new("GodsWar.exe", gh, game.Length, previous), new("Effect/new.gwo", vh, 3, null) }; f.Envelope = PatchPublisher.Sign(new PatchManifest(format, release, "v" + release, files), key); return f; }
        // Any exception counts as the expected rejection. If the action completes, an IOException
        // is thrown, which aborts Run instead of recording a failed check.
        async Task Assert(string name, Func<Task> action) { try { await action(); } catch { Check(name, true); return; } throw new IOException(name + ": expected rejection"); }
    }
    /// <summary>
    /// Stands in for the HTTP server. Envelope answers manifest requests, Objects answers the rest
    /// by hash, and Downloads counts object requests so the tests can prove a rejection happened
    /// before any fetch.
    /// </summary>
    sealed class Feed : HttpMessageHandler { public byte[] Envelope = Array.Empty<byte>(); public Dictionary<string, byte[]> Objects = new(); public int Downloads;
        /// <summary>
        /// Downloads is incremented before the lookup, so even a request for an unknown hash, which
        /// throws KeyNotFoundException, counts as a download.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct) { var name = r.RequestUri!.Segments[^1]; byte[] b; if (name is "manifest.json" or "manifest-world1-voice.json") b = Envelope; else { Downloads++; b = Objects[name]; }
            return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new ByteArrayContent(b) });
        }
    }
    /// <summary>
    /// Each folder starts with executable bytes 1,2,3 plus two private files that updates must
    /// leave untouched. Reusing a name overwrites these files and keeps whatever else is in the
    /// folder.
    /// </summary>
    static string MakeGame(string area, string name) { string p = Path.Combine(area, name); Directory.CreateDirectory(p); File.WriteAllBytes(Path.Combine(p, "GodsWar.exe"), new byte[] { 1, 2, 3 }); File.WriteAllText(Path.Combine(p, "config.ini"), "private preferences"); Directory.CreateDirectory(Path.Combine(p, "Localization/en_us/Settings/User")); File.WriteAllText(Path.Combine(p, "Localization/en_us/Settings/User/profile.ini"), "private profile"); return p; }
}
