/*
 * Tests the updater's recovery path for game folders whose core executable is gone. Each scenario
 * builds a signed install with Fixture and then damages it by deleting the executable, the signed
 * manifest or private config, or by forging the signature. It then checks, through
 * ClientServices.CanUpdate, PatchService.Check/Install and the LauncherForm buttons, whether
 * recovery is allowed, what it downloads and what it leaves alone. Feed answers the updater's HTTP
 * requests from memory and counts object downloads. RunStandalone runs the async and UI suites in
 * order and writes a JSON report.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;

namespace RalriRix;

internal static class RecoveryEntryTests
{
    /// <summary>
    /// Reads every installed file into Feed.Objects, keyed by its Sha256, before any caller deletes
    /// a file, so the feed can still serve the executable after the test removes it from disk. The
    /// two private .ini files are written after seeding and are not in Feed.Objects, so recovery
    /// has nothing to overwrite them with.
    /// </summary>
    private static (string Game, PatchChannel Channel, Feed Feed) Fixture(string area, string name, RSA key)
    {
        var game = Path.Combine(area, name);
        var channel = CriticalPlayTests.SeedFixture(game, key);
        File.WriteAllText(Path.Combine(game, "config.ini"), "private graphics and server preferences");
        var preferences = Path.Combine(game, "Localization/en_us/Settings/User/profile.ini");
        Directory.CreateDirectory(Path.GetDirectoryName(preferences)!);
        File.WriteAllText(preferences, "private player preferences");
        var feed = new Feed { Envelope = File.ReadAllBytes(Path.Combine(game, ".galnolio-update/trusted-manifest.json")) };
        foreach (var file in JsonSerializer.Deserialize<InstalledPatch>(File.ReadAllBytes(Path.Combine(game, ".galnolio-update/installed.json")), PatchService.Json)!.Files)
            feed.Objects[file.Sha256] = File.ReadAllBytes(Path.Combine(game, file.Path));
        return (game, channel, feed);
    }

    /// <summary>
    /// Passes only when the action throws one of the four listed exception types. Any other
    /// exception escapes unchanged, and a clean return throws an IOException naming the check,
    /// which aborts the run.
    /// </summary>
    private static void Reject(Action action, Action<string, bool> Check, string name)
    {
        try { action(); } catch (Exception e) when (e is IOException or InvalidDataException or JsonException or CryptographicException)
        { Check(name, true); return; }
        throw new IOException($"{name}: expected rejection");
    }

    public static async Task Run(string home, Action<string, bool> Check)
    {
        var area = Path.Combine(home, "recovery-entry");
        Directory.CreateDirectory(area);
        using var key = RSA.Create(2048);
        var fixture = Fixture(area, "committed-missing-game", key);
        var exe = Path.Combine(fixture.Game, "GodsWar.exe");
        var expected = File.ReadAllBytes(exe);
        var config = Path.Combine(fixture.Game, "config.ini");
        var user = Path.Combine(fixture.Game, "Localization/en_us/Settings/User/profile.ini");
        var configBefore = File.ReadAllBytes(config);
        var userBefore = File.ReadAllBytes(user);
        File.Delete(exe);

        // Null is passed for the other four ClientServices arguments, since only Installed and
        // CanUpdate are exercised here.
        var services = new ClientServices(fixture.Game, null, null, null, null);
        using (var patch = new PatchService(fixture.Game, fixture.Channel, fixture.Feed, () => false))
        {
            Check("missing core executable is not playable", !services.Installed);
            Check("authenticated existing folder remains eligible for Updates", services.CanUpdate(patch));
            // The play lease stays held only for the duration of the rejected VerifyForPlay call.
            using (var play = patch.AcquirePlayLease()) Reject(() => patch.VerifyForPlay(play), Check, "missing executable still blocks normal Play");

            // One change that is not flagged LocalEdit shows that only the deleted executable
            // differs and that untouched files are not reported as local edits.
            var plan = await patch.Check();
            Check("recovery selects only missing executable without local-edit override",
                plan.Changes.Count == 1 && plan.Changes[0].File.Path == "GodsWar.exe" && !plan.Changes[0].LocalEdit);
            await patch.Install(plan);
            // Downloads == 1 means exactly one object request reached Feed; manifest requests are
            // not counted.
            Check("normal signed updater restores exact executable once",
                File.ReadAllBytes(exe).SequenceEqual(expected) && fixture.Feed.Downloads == 1);
            Check("recovery preserves private graphics and player preferences",
                File.ReadAllBytes(config).SequenceEqual(configBefore) &&
                File.ReadAllBytes(user).SequenceEqual(userBefore));
            // A second Check must find nothing, and the counter must still be 1, proving the
            // repair was recorded rather than just written to disk.
            Check("repaired install needs no automatic repeat download",
                (await patch.Check()).Changes.Count == 0 && fixture.Feed.Downloads == 1);
        }

        var unknown = Path.Combine(area, "unknown-folder");
        Directory.CreateDirectory(unknown);
        File.WriteAllText(Path.Combine(unknown, "config.ini"), "not a game installation");
        // Null replaces the Feed in this and the later eligibility-only scenarios, so they make no
        // assertions about downloads.
        using (var patch = new PatchService(unknown, fixture.Channel, null, () => false))
            Check("unknown folder with config alone cannot enter recovery", !new ClientServices(unknown, null, null, null, null).CanUpdate(patch));
        Check("unknown folder recovery check does not create updater state", !Directory.Exists(Path.Combine(unknown, ".galnolio-update")));

        // Removing trusted-manifest.json leaves installed.json in place, so eligibility cannot
        // rest on the installed record alone; CanUpdate is expected to throw rather than return
        // false.
        var unsigned = Fixture(area, "missing-authentication", key);
        File.Delete(Path.Combine(unsigned.Game, "GodsWar.exe"));
        File.Delete(Path.Combine(unsigned.Game, ".galnolio-update/trusted-manifest.json"));
        using (var patch = new PatchService(unsigned.Game, unsigned.Channel, null, () => false))
        Reject(() => new ClientServices(unsigned.Game, null, null, null, null).CanUpdate(patch), Check,
            "unsigned installation record does not authorize recovery");
        var forged = Fixture(area, "forged-authentication", key);
        File.Delete(Path.Combine(forged.Game, "GodsWar.exe"));
        var forgedManifest = Path.Combine(forged.Game, ".galnolio-update/trusted-manifest.json");
        // The with expression copies the envelope and replaces only Signature, leaving the signed
        // payload intact, so any rejection comes from signature checking and not from a parse
        // error.
        var envelope = JsonSerializer.Deserialize<SignedPatch>(File.ReadAllBytes(forgedManifest), PatchService.Json)!;
        File.WriteAllBytes(forgedManifest, JsonSerializer.SerializeToUtf8Bytes(
            envelope with { Signature = Convert.ToBase64String(new byte[256]) }, PatchService.Json));
        using (var patch = new PatchService(forged.Game, forged.Channel, null, () => false))
        Reject(() => new ClientServices(forged.Game, null, null, null, null).CanUpdate(patch), Check,
            "forged signature does not authorize recovery");


        // All updater state is removed, and the served envelope is written as
        // RELEASE-SIGNATURE.json, so the release listing is the only evidence of a signed package.
        var fresh = Fixture(area, "fresh-signed-package", key);
        File.WriteAllBytes(Path.Combine(fresh.Game, "RELEASE-SIGNATURE.json"), fresh.Feed.Envelope);
        File.Delete(Path.Combine(fresh.Game, ".galnolio-update/installed.json"));
        File.Delete(Path.Combine(fresh.Game, ".galnolio-update/trusted-manifest.json"));
        File.Delete(Path.Combine(fresh.Game, "GodsWar.exe"));
        using (var patch = new PatchService(fresh.Game, fresh.Channel, fresh.Feed, () => false))
        {
            Check("fresh clean package can recover using its authenticated release listing",
                new ClientServices(fresh.Game, null, null, null, null).CanUpdate(patch));
            using (var play = patch.AcquirePlayLease())
                Reject(() => patch.VerifyForPlay(play), Check, "signed package listing alone never authorizes Play");
            var plan = await patch.Check();
            await patch.Install(plan);
            // After Install, both the folder check and TrustedInstalledFiles must see committed
            // state, even though the folder started with no installed.json.
            Check("fresh package recovery commits verified state through normal Updates",
                new ClientServices(fresh.Game, null, null, null, null).Installed && patch.TrustedInstalledFiles() is not null);
        }

        var pending = Fixture(area, "pending-recovery", key);
        File.Delete(Path.Combine(pending.Game, "GodsWar.exe"));
        var journal = Path.Combine(pending.Game, ".galnolio-update/journal.json");
        // The journal text is not valid updater content. The check then confirms CanUpdate returns
        // true without rewriting or replaying the journal.
        File.WriteAllText(journal, "pending fixture handled only by normal updater");
        using (var patch = new PatchService(pending.Game, pending.Channel, null, () => false))
            Check("folder eligibility leaves pending recovery to the normal updater",
                new ClientServices(pending.Game, null, null, null, null).CanUpdate(patch) &&
                File.ReadAllText(journal).StartsWith("pending fixture"));

        // Deleting config.ini as well as the executable must make the folder ineligible, and
        // CanUpdate must not recreate the file.
        var noPrivate = Fixture(area, "missing-private-config", key);
        File.Delete(Path.Combine(noPrivate.Game, "GodsWar.exe"));
        File.Delete(Path.Combine(noPrivate.Game, "config.ini"));
        using (var patch = new PatchService(noPrivate.Game, noPrivate.Channel, null, () => false))
            Check("recovery does not fabricate missing private config",
                !new ClientServices(noPrivate.Game, null, null, null, null).CanUpdate(patch) &&
                !File.Exists(Path.Combine(noPrivate.Game, "config.ini")));
    }

    /// <summary>Automated recovery activation of both visible controls without asserting pixels.</summary>
    public static void RunUi(string home, Action<string, bool> Check)
    {
        var area = Path.Combine(home, "recovery-entry-ui");
        Directory.CreateDirectory(area);
        using var key = RSA.Create(2048);
        // Each button gets its own fixture folder (for example "Repair-files"), so one button's
        // repair cannot satisfy the other's check.
        foreach (var button in new[] { "Updates", "Repair files" })
        {
            var fixture = Fixture(area, button.Replace(' ', '-'), key);
            var exe = Path.Combine(fixture.Game, "GodsWar.exe");
            var expected = File.ReadAllBytes(exe);
            File.Delete(exe);
            int games = 0, voices = 0;
            // The callbacks count game and voice launches; the factory builds a PatchService that
            // uses this fixture's Feed for whichever folder the form passes in.
            using var form = new LauncherForm(fixture.Game, _ => games++, null, null,
                () => { voices++; return Task.CompletedTask; }, () => false,
                folder => new PatchService(folder, fixture.Channel, fixture.Feed, () => false), null);
            form.Show();
            // Pumps pending window messages so the shown form finishes laying out before its
            // controls are searched.
            Application.DoEvents();
            // Single throws unless exactly one button carries this text.
            var controlButton = form.Controls.OfType<Button>().Single(b => b.Text == button);
            controlButton.PerformClick();
            var deadline = DateTime.UtcNow.AddSeconds(10);
            // Polls for up to 10 seconds for the button to be re-enabled, pumping messages so that
            // work continuing on the UI thread can finish.
            while (!controlButton.Enabled && DateTime.UtcNow < deadline) { Application.DoEvents(); Thread.Sleep(10); }
            // The label texts go into the check name, so a failure report shows the status the
            // form displayed.
            var visible = string.Join(" | ", form.Controls.OfType<Label>().Select(label => label.Text));

            Check($"{button} reaches normal updater when GodsWar.exe is missing (status={visible})",
                controlButton.Enabled && File.Exists(exe) && File.ReadAllBytes(exe).SequenceEqual(expected) &&
                fixture.Feed.Downloads == 1);
            Check($"{button} recovery does not start game or voice", games == 0 && voices == 0);
            form.Close();
            Application.DoEvents();
        }
    }

    public static int RunStandalone(string report)
    {
        var checks = new List<string>();
        var fixtureHome = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(report))!,
            "recovery-fixtures", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(fixtureHome);
        string? error = null;
        try
        {
            // Each delegate throws on the first failing check, so checks holds only the names that
            // passed, in order. GetAwaiter().GetResult() rethrows the original exception instead
            // of an AggregateException.
            Run(fixtureHome, (name, good) => { if (!good) throw new IOException(name); checks.Add(name); }).GetAwaiter().GetResult();
            RunUi(fixtureHome, (name, good) => { if (!good) throw new IOException(name); checks.Add(name); });
        }
        catch (Exception e) { error = e.ToString(); }
        // The report is written whether or not a check failed; error is null only when every check
        // passed.
        File.WriteAllText(report, JsonSerializer.Serialize(new { passed = error is null, checks = checks.Count, names = checks, error, home = fixtureHome, standalone = true }, PatchService.Json));
        return error is null ? 0 : 1;
    }

    private sealed class Feed : HttpMessageHandler
    {
        public readonly Dictionary<string, byte[]> Objects = new();
        public byte[] Envelope = Array.Empty<byte>();
        public int Downloads;
        /// <summary>
        /// Requests whose path ends in manifest.json get Envelope and are not counted. Every other
        /// request counts as a download and is served by its last path segment: for
        /// ".../objects/ab12", Objects["ab12"]. A hash that is not in Objects throws
        /// KeyNotFoundException.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            if (request.RequestUri!.AbsolutePath.EndsWith("manifest.json"))
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Envelope) });
            Downloads++;
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new ByteArrayContent(Objects[request.RequestUri!.Segments[^1]]);
            return Task.FromResult(response);
        }
    }
}
