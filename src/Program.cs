/*
 * Runs a self-test suite and writes a JSON report to the given path, returning 0 when every check
 * passes and 1 otherwise. Each check goes through a local helper that records its name or throws,
 * so the first failure ends the run and its exception text becomes the report's error. The checks
 * run in order inside a fresh fixture folder beside the report: INI reading and editing across
 * several encodings, then client file verification, repair and guarded config commits, then
 * launcher window layout, launching, settings and link buttons, and finally saved-preference
 * recovery. Window checks pump the message loop and poll with WaitUntil, because window state
 * changes can arrive later.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RalriRix
{
    internal static partial class SelfTests
    {
        /// <summary>
        /// The report path also decides where the fixture folder is created, and the return value
        /// is meant as a process exit code.
        /// </summary>
        public static int Run(string report)
        {
            var passed = new List<string>();
            // A failing check throws with its own name as the message, so the catch below records
            // which check stopped the run; only passing names are added, so the report's count is
            // the number that passed before any failure.
            void Ok(string name, bool result)
            {
                if (!result) throw new Exception(name);
                passed.Add(name);
            }
            // Stays null only if the whole try block completes, and it drives both the ok flag and
            // the exit code.
            string error = null;
            // A GUID-named folder under test-fixtures keeps separate runs from sharing files;
            // nothing here deletes it, and its path is written into the report.
            string root = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(report)), "test-fixtures", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            try
            {
                Func<string, byte[]> bytes = Encoding.ASCII.GetBytes;
                // Latin-1 has no preamble, while the UTF-8 encoding created with true and both
                // UTF-16 byte orders write byte order marks, so the roundtrip must carry the
                // preamble through.
                Encoding[] encodings = { Encoding.Latin1, new UTF8Encoding(true), Encoding.Unicode, Encoding.BigEndianUnicode };
                foreach (var encoding in encodings) {
                    byte[] preamble = encoding.GetPreamble();
                    // The sample mixes key case, spaces around the equals sign, an inline comment,
                    // whole-line comments, a non-ASCII comment line, and an Avatar key whose name
                    // appears in two sections with different values.
                    byte[] body = encoding.GetBytes("[SERVER]\r\nIP=127.0.0.1\r\nPORT=5995\r\n;keep this\r\n[SYSTEM]\r\n screenwidth = 800  ;width\r\nSCREENHEIGHT=600\r\nFULL_WINDOWS=0\r\nAvatar=2\r\n[DEBUG]\r\nMAP_TERRAIN=1\r\nMAP_WATER=1\r\nSKILL_DISPLAY=1\r\nAVATAR=1\r\n;ö\r\n");
                    byte[] source = [.. preamble, .. body];
                    var document = new IniDocument(source);
                    // With no edits, parsing then serializing must reproduce the source bytes
                    // exactly, preamble included.
                    Ok($"{encoding.WebName} unchanged roundtrip", document.Bytes().SequenceEqual(source));
                    document.Set("SYSTEM", "SCREENWIDTH", "1024");
                    var reread = new IniDocument(document.Bytes());
                    // The rewritten key is stored as " screenwidth = 800" but is looked up in
                    // upper case, and Avatar reading 2 in SYSTEM while AVATAR reads 1 in DEBUG
                    // shows that lookups stay within their section.
                    Ok($"{encoding.WebName} scoped preset", reread.Get("SYSTEM", "SCREENWIDTH") == "1024" && reread.Get("SERVER", "IP") == "127.0.0.1" && reread.Get("DEBUG", "AVATAR") == "1" && reread.Get("SYSTEM", "Avatar") == "2");
                }
                // SYSTEM has no lines before the next header, so the new key must land inside it
                // without disturbing SERVER.
                var empty = new IniDocument(bytes("[SYSTEM]\n[SERVER]\nIP=x\n")); empty.Set("SYSTEM", "SCREENWIDTH", "800");
                Ok("empty section insertion", empty.Get("SYSTEM", "SCREENWIDTH") == "800" && empty.Get("SERVER", "IP") == "x");
                // Two spellings of one key sit in the same section; after the edit neither old
                // value, 800 or 600, may remain anywhere in the output.
                var dup = new IniDocument(bytes("[SYSTEM]\nSCREENWIDTH=800\nScreenWidth=600\n")); dup.Set("SYSTEM", "SCREENWIDTH", "1024");
                Ok("duplicate key values agree", !Encoding.ASCII.GetString(dup.Bytes()).Contains("600") && !Encoding.ASCII.GetString(dup.Bytes()).Contains("800"));
                // There is no SYSTEM section and the last line has no newline, so the section must
                // be added while IP stays readable.
                var missing = new IniDocument(bytes("[SERVER]\nIP=x")); missing.Set("SYSTEM", "SCREENWIDTH", "800");
                Ok("missing section added without losing server", missing.Get("SERVER", "IP") == "x" && missing.Get("SYSTEM", "SCREENWIDTH") == "800");
                string gameDir = Path.Combine(root, "game"), cacheDir = Path.Combine(root, "cache");
                Directory.CreateDirectory(gameDir); Directory.CreateDirectory(cacheDir);
                // The game folder gets the same INI text as a Latin-1 config.ini, plus a
                // three-byte executable placeholder.
                File.WriteAllText(Path.Combine(gameDir, "config.ini"), "[SERVER]\r\nIP=127.0.0.1\r\nPORT=5995\r\n;keep this\r\n[SYSTEM]\r\n screenwidth = 800  ;width\r\nSCREENHEIGHT=600\r\nFULL_WINDOWS=0\r\nAvatar=2\r\n[DEBUG]\r\nMAP_TERRAIN=1\r\nMAP_WATER=1\r\nSKILL_DISPLAY=1\r\nAVATAR=1\r\n", Encoding.Latin1);
                File.WriteAllBytes(Path.Combine(gameDir, "GodsWar.exe"), new byte[] { 1, 2, 3 });
                // The cache holds both manifest files with identical bytes, and the game folder
                // lacks them, so the first Verify should report two Missing issues.
                byte[] original = new byte[] { 10, 11, 12 }; File.WriteAllBytes(Path.Combine(cacheDir, "a.gwo"), original); File.WriteAllBytes(Path.Combine(cacheDir, "b.gwo"), original);
                var manifest = new ClientManifest("test", new List<FileEntry> { new FileEntry("a.gwo", ClientServices.Hash(original), original.LongLength), new FileEntry("b.gwo", ClientServices.Hash(original), original.LongLength) });
                // The lambda captures running, so the test can switch the game-running answer on
                // and off between calls.
                bool running = false; var client = new ClientServices(gameDir, cacheDir, manifest, () => running, Path.Combine(root, "backups"));
                Ok("game launch targets selected executable", client.LaunchInfo().FileName == Path.Combine(gameDir, "GodsWar.exe") && client.LaunchInfo().WorkingDirectory == gameDir && client.LaunchInfo().Arguments == "");
                // This snapshot is compared after the commit check and after every window action,
                // to show that none of them write the game config.
                byte[] configBefore = File.ReadAllBytes(client.ConfigPath);
                var missingIssues = client.Verify(); Ok("missing files detected", missingIssues.Count == 2 && missingIssues.All(i => i.Problem == "Missing")); client.Repair(missingIssues); Ok("restored bytes verified", client.Verify().Count == 0);
                // Overwriting a.gwo in the game folder with one byte should make only that entry
                // fail verification.
                File.WriteAllBytes(Path.Combine(gameDir, "a.gwo"), new byte[] { 90 }); var altered = client.Verify(); Ok("altered file detected", altered.Count == 1 && altered[0].File.Name == "a.gwo");
                // While running is true, Repair must throw InvalidOperationException; the flag is
                // reset at once so later repairs can proceed.
                running = true; Throws<InvalidOperationException>("repair blocked while game runs", () => client.Repair(altered)); running = false;
                // Damaging the cache copy makes the repair source disagree with its manifest hash.
                File.WriteAllBytes(Path.Combine(cacheDir, "a.gwo"), new byte[] { 0 });
                // Repair must throw IOException and leave the game-folder file at its altered
                // single byte, so the source is rejected before the target is touched.
                Throws<IOException>("damaged repair source rejected", () => client.Repair(altered)); Ok("bad repair does not replace target", File.ReadAllBytes(Path.Combine(gameDir, "a.gwo")).SequenceEqual(new byte[] { 90 }));
                // With the cache copy restored, the same altered list repairs cleanly.
                File.WriteAllBytes(Path.Combine(cacheDir, "a.gwo"), original); client.Repair(altered); Ok("repair success", client.Verify().Count == 0);
                // A manifest entry that climbs out of the game folder must make Verify throw
                // IOException.
                var traversal = new ClientServices(gameDir, cacheDir, new ClientManifest("bad", new List<FileEntry> { new FileEntry("../outside", "", 0) }), () => false, root);
                Throws<IOException>("repair traversal rejected", () => traversal.Verify());
                // Commit is given a hash that does not match the current file, so it must throw
                // and leave the config bytes as they were.
                Throws<IOException>("changed file is not overwritten", () => client.Commit(client.ConfigPath, new byte[1], "wrong-hash"));
                Ok("failed commit preserves config", configBefore.SequenceEqual(File.ReadAllBytes(client.ConfigPath)));
                // A game folder that does not exist must make LaunchInfo throw
                // FileNotFoundException.
                var absent = new ClientServices(Path.Combine(root, "absent"), cacheDir, manifest, () => false, root);
                Throws<FileNotFoundException>("missing client cannot launch", () => absent.LaunchInfo());
                // One preferences file is shared by every launcher window in this run, and later
                // checks read it back.
                string lifecyclePreferences = Path.Combine(root, "launcher-settings.json");
                // The key seeds the play channel fixture and is disposed only after all remaining
                // checks in this block.
                using (var lifecycleKey = RSA.Create(2048)) {
                var playChannel = CriticalPlayTests.SeedFixture(gameDir, lifecycleKey);
                using (var lifecycleLauncher = new LauncherForm(gameDir, _ => { }, null, lifecyclePreferences, () => Task.CompletedTask, () => false, path => new PatchService(path, playChannel, null, () => false))) {
                    // Captures each top-level control's bounds before the window is shrunk to
                    // nothing.
                    var before = lifecycleLauncher.Controls.Cast<Control>().ToDictionary(c => c, c => c.Bounds);
                    // Shrinking to zero size must leave every control's bounds as they were, and
                    // growing back must not leave any font at size zero or below.
                    // X11 has no zero-size window (Mono keeps 2x2), so this runs on Windows only.
                    lifecycleLauncher.MinimumSize = Size.Empty; lifecycleLauncher.ClientSize = Size.Empty;
                    if (OperatingSystem.IsWindows()) Ok("zero-size resize preserves controls", before.All(p => p.Key.Bounds == p.Value));
                    lifecycleLauncher.ClientSize = new Size(1100, 688);
                    Ok("resize restores positive fonts", lifecycleLauncher.Controls.Cast<Control>().All(c => c.Font.Size > 0));
                }
                // The launch callback counts calls and keeps the last start info, so the check can
                // confirm both how often and what was launched.
                int launches = 0; ProcessStartInfo? launched = null;
                var playWindow = new LauncherForm(gameDir, info => { launches++; launched = info; }, null, lifecyclePreferences, () => Task.CompletedTask, () => false, path => new PatchService(path, playChannel, null, () => false));
                try {
                    playWindow.Show(); Application.DoEvents();
                    var normalSize = playWindow.ClientSize;
                    var play = playWindow.Controls.OfType<Button>().Single(c => c.Text == "PLAY");
                    var minimize = playWindow.Controls.OfType<Button>().Single(c => c.Text == "—");
                    // Bounds and font sizes are captured once after showing; every minimize and
                    // restore cycle must match them exactly, so drift that builds up over repeated
                    // cycles is caught.
                    var layout = playWindow.Controls.Cast<Control>().ToDictionary(c => c, c => (c.Bounds, c.Font.Size));
                    for (int minimized = 0; minimized < 3; minimized++) {
                        // Under X11 the window manager finishes minimize and restore later, so each
                        // state is waited for rather than pumped once.
                        minimize.PerformClick(); WaitUntil(() => playWindow.WindowState == FormWindowState.Minimized);
                        Ok($"minimize {minimized + 1} keeps valid layout", playWindow.WindowState == FormWindowState.Minimized && layout.All(p => p.Key.Bounds == p.Value.Bounds && p.Key.Font.Size == p.Value.Size));
                        // Restore waits for both the normal state and the original client size,
                        // since either can arrive later than the other.
                        playWindow.WindowState = FormWindowState.Normal; WaitUntil(() => playWindow.WindowState == FormWindowState.Normal && playWindow.ClientSize == normalSize);
                        Ok($"restore {minimized + 1} keeps controls", playWindow.ClientSize == normalSize && layout.All(p => p.Key.Bounds == p.Value.Bounds));
                    }
                    // One click must produce exactly one launch and leave the window minimized.
                    play.PerformClick(); Application.DoEvents(); WaitUntil(() => launches == 1 && playWindow.WindowState == FormWindowState.Minimized);
                    // The message includes the observed values, so a failure report shows what
                    // actually happened.
                    Ok($"Play launches once and minimizes safely (launches={launches}, state={playWindow.WindowState}, expected path={launched?.FileName == Path.Combine(gameDir, "GodsWar.exe")})", launches == 1 && launched?.FileName == Path.Combine(gameDir, "GodsWar.exe") && playWindow.WindowState == FormWindowState.Minimized);
                    playWindow.WindowState = FormWindowState.Normal; WaitUntil(() => playWindow.WindowState == FormWindowState.Normal && playWindow.ClientSize == normalSize);
                    Ok("Play restore preserves labels and fonts", playWindow.Controls.OfType<Label>().Any(c => c.Text == "Game launched. Enjoy Ascension.") && playWindow.Controls.Cast<Control>().All(c => c.Font.Size > 0));
                    // Each size must change the client size and persist the same width and height,
                    // while the game config stays byte-identical.
                    foreach (LauncherSize size in LauncherSize.All) {
                        playWindow.ApplyLauncherSize(size); Application.DoEvents();
                        LauncherPreferences saved = LauncherPreferences.Load(lifecyclePreferences);
                        Ok($"{size.Name} changes launcher only", playWindow.ClientSize == new Size(size.Width, size.Height) && saved.Width == size.Width && saved.Height == size.Height && configBefore.SequenceEqual(File.ReadAllBytes(client.ConfigPath)));
                    }
                    using (var settings = playWindow.BuildSettings()) {
                        settings.Show(playWindow); Application.DoEvents();
                        // The settings window must offer no checkboxes and a single combo box
                        // whose items are all launcher sizes.
                        Ok("settings contain no game graphics controls", settings.Controls.OfType<CheckBox>().Count() == 0 && settings.Controls.OfType<ComboBox>().Single().Items.Cast<object>().All(i => i is LauncherSize));
                        settings.Controls.OfType<ComboBox>().Single().SelectedIndex = 0; settings.Controls.OfType<Button>().Single(b => b.Text == "Apply").PerformClick(); Application.DoEvents();
                        // Index 0 with Apply is expected to give an 800 by 500 client area and a
                        // status label saying game settings were untouched.
                        Ok("settings Apply resizes launcher", playWindow.ClientSize == new Size(800, 500) && settings.Controls.OfType<Label>().Any(l => l.Text == "Launcher resized and saved. Game settings were not changed."));
                        settings.Close();
                    }
                    // A zero by zero size must be rejected with ArgumentException.
                    Throws<ArgumentException>("unsupported launcher size rejected", () => playWindow.ApplyLauncherSize(new LauncherSize("Invalid", 0, 0)));
                    playWindow.Close(); Application.DoEvents();
                } finally { playWindow.Dispose(); }
                Ok("game config unchanged after all window actions", configBefore.SequenceEqual(File.ReadAllBytes(client.ConfigPath)));
                // Passing root and Ok lets those UI checks share the fixture folder, the passed
                // list and the failure path.
                RecoveryEntryTests.RunUi(root, Ok);
                // An empty folder with no executable, used to check buttons that must not reach
                // the game.
                string socialRuntime = Path.Combine(root, "social-only"); Directory.CreateDirectory(socialRuntime);
                int socialGames = 0, socialVoices = 0, socialPatchCalls = 0; List<Uri> openedLinks = new List<Uri>();
                using (var socialWindow = new LauncherForm(socialRuntime, info => socialGames++, null, lifecyclePreferences, () => { socialVoices++; return Task.CompletedTask; }, () => false, path => { socialPatchCalls++; return new PatchService(path, playChannel, null, () => false); }, uri => openedLinks.Add(uri))) {
                    socialWindow.Show(); Application.DoEvents();
                    // The patch factory may already have been called while showing, so later
                    // counts are compared with this baseline.
                    var switchedFacebookPatchCalls = socialPatchCalls;
                    socialWindow.Controls.OfType<Button>().Single(c => c.Text == "NEWS & FACEBOOK     ›").PerformClick(); Application.DoEvents();
                    Ok("news opens the exact official Facebook page in the external-link route", openedLinks.Count == 1 && openedLinks[0].AbsoluteUri == "https://www.facebook.com/p/example-game-page/");
                    // The news button must only record its link: no launch, no voice delegate
                    // call, no new patch service and no update folder.
                    Ok("Facebook click does not start game, voice or patch checks", socialGames == 0 && socialVoices == 0 && socialPatchCalls == switchedFacebookPatchCalls && !Directory.Exists(Path.Combine(socialRuntime, ".galnolio-update")));
                    var updateButton = socialWindow.Controls.OfType<Button>().Single(c => c.Text == "Updates");
                    // Updates must call the patch factory exactly once more; waiting for the
                    // button to re-enable marks the end of that work.
                    updateButton.PerformClick(); WaitUntil(() => updateButton.Enabled && socialPatchCalls == switchedFacebookPatchCalls + 1);
                    // With no executable in the folder, the status label must prompt for a game
                    // folder.
                    Ok("bottom Updates keeps its separate signed-updater route", socialPatchCalls == switchedFacebookPatchCalls + 1 && openedLinks.Count == 1 && socialGames == 0 && socialVoices == 0 && socialWindow.Controls.OfType<Label>().Any(c => c.Text.StartsWith("Choose your game folder in Settings.")));
                    socialWindow.Close(); Application.DoEvents();
                }
                int extraLaunches = 0;
                // Here the sixth delegate returns true, which the check's name treats as another
                // game window already being open, and Play must still launch exactly once.
                using (var extraWindow = new LauncherForm(gameDir, info => extraLaunches++, null, lifecyclePreferences, () => Task.CompletedTask, () => true, path => new PatchService(path, playChannel, null, () => false))) {
                    extraWindow.Show(); Application.DoEvents();
                    extraWindow.Controls.OfType<Button>().Single(c => c.Text == "PLAY").PerformClick(); Application.DoEvents(); WaitUntil(() => extraLaunches == 1);
                    Ok("an intentional additional game window remains supported", extraLaunches == 1);
                    extraWindow.Close(); Application.DoEvents();
                }

                // On a 1000 by 600 window each corner and each edge must map to its own listed
                // code, while the centre and a point left of the window both map to 0.
                var edgeLabels = new[] { (new Point(0, 0), 13), (new Point(999, 0), 14), (new Point(0, 599), 16), (new Point(999, 599), 17), (new Point(500, 0), 12), (new Point(500, 599), 15), (new Point(0, 300), 10), (new Point(999, 300), 11), (new Point(500, 300), 0), (new Point(-1, 0), 0) };
                Ok("all resize edges and corners identified", edgeLabels.All(c => LauncherForm.ResizeEdge(c.Item1, new Size(1000, 600)) == c.Item2));
                // A saved size of zero by zero must fall back to a width of 960.
                File.WriteAllText(lifecyclePreferences, "{\"Width\":0,\"Height\":0}");
                Ok("zero-size saved preference recovers", LauncherPreferences.Load(lifecyclePreferences).Width == 960);
                // Text that is not valid JSON must load with a height of 600 instead of failing.
                File.WriteAllText(lifecyclePreferences, "broken");
                Ok("invalid saved preference recovers", LauncherPreferences.Load(lifecyclePreferences).Height == 600);
                }
            }
            catch (Exception exception) { error = exception.ToString(); }
            // The report holds the overall flag, the pass count, the passed names, the error text
            // or null, and the fixture root.
            File.WriteAllText(report, JsonSerializer.Serialize(new { ok = error == null, count = passed.Count, tests = passed, error, root }, new JsonSerializerOptions { WriteIndented = true }));
            return error == null ? 0 : 1;
        }

        /// <summary>
        /// Polls for up to five seconds, pumping messages every 10 ms; on timeout it returns
        /// quietly and leaves the following check to fail, and the final DoEvents handles messages
        /// queued by the last state change.
        /// </summary>
        internal static void WaitUntil(Func<bool> complete)
        {
            DateTime timeout = DateTime.UtcNow.AddSeconds(5);
            while (!complete() && DateTime.UtcNow < timeout) { Application.DoEvents(); System.Threading.Thread.Sleep(10); }
            Application.DoEvents();
        }
    }
}
