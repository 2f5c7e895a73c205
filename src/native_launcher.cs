/*
 * Holds the launcher's process entry point, a self-test for the play lease that patch services
 * hand out, and the shared WinForms theme and owner-drawn controls. Main reads the first argument
 * to pick a test, key, publish or patch-check mode, and each of these writes its result or error
 * text to a file named by the last argument. With no such mode, Main works out the client folder
 * from the settings file and a --client switch, then either runs the launcher window or renders it
 * to an image. PlayLeaseTests builds a signed one-file manifest and checks that a lease held by
 * one PatchService blocks a second service on the same folder until the lease is disposed.
 */
using System.Drawing.Drawing2D;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace RalriRix;

internal static class PlayLeaseTests
{
    /// <summary>
    /// Check records a named assertion and its outcome. A rejection that does not happen throws
    /// IOException, which ends the run at that point. The steps must stay in order: the updater is
    /// rejected while the lease is held and only succeeds after both Dispose calls.
    /// </summary>
    public static async Task Run(string home, Action<string, bool> Check)
    {
        // Any exception counts as the expected rejection. Returning normally is treated as
        // failure.
        void Rejects(string name, Action action)
        {
            try
            {
                action();
            }
            catch
            {
                Check(name, true);
                return;
            }
            throw new IOException(name + ": expected rejection");
        }

        // Awaits the task so that exceptions thrown inside it are caught here, not just exceptions
        // thrown while the task is being created.
        async Task RejectsAsync(string name, Func<Task> action)
        {
            try
            {
                await action();
            }
            catch
            {
                Check(name, true);
                return;
            }
            throw new IOException(name + ": expected rejection");
        }

        // A fresh key is made on each run, so the signed manifest and the public key given to the
        // channel always match.
        using var key = RSA.Create(2048);
        string root = Path.Combine(home, "play-lease");
        Directory.CreateDirectory(root);
        // The installed file holds {1,2,3}. The manifest lists the hash of {4,5,6} at 3 bytes and
        // accepts the hash of {1,2,3} as a known prior version, so a successful check plans
        // exactly one change.
        File.WriteAllBytes(Path.Combine(root, "GodsWar.exe"), new byte[] { 1, 2, 3 });
        var channel = new PatchChannel("http://127.0.0.1:8766/manifest.json", key.ExportSubjectPublicKeyInfoPem(), 2026110301L, 2, true);
        byte[] manifest = PatchPublisher.Sign(new PatchManifest(2, 2026110301L, "lease", new List<PatchFile>
        {
            new PatchFile("GodsWar.exe", ClientServices.Hash(new byte[] { 4, 5, 6 }), 3L,
                new List<string> { ClientServices.Hash(new byte[] { 1, 2, 3 }) })
        }), key);
        // Only the updater uses this counted handler, so Requests reflects the competing service
        // alone. The owner gets its own handler.
        var feed = new Feed(manifest);
        using var owner = new PatchService(root, channel, new Feed(manifest), () => false);
        using var updater = new PatchService(root, channel, feed, () => false);

        // While this lease is alive, the owner's trusted reads and readiness checks must not take
        // the lock again, and every updater check must fail.
        var play = owner.AcquirePlayLease();
        Check("held Play lease permits trusted fresh read without nested lock", owner.TrustedInstalledFiles(play) == null);
        owner.RequireReady(play);
        Check("held Play readiness check does not relock", true);
        await RejectsAsync("second launcher Update blocked throughout Play validation", () => updater.Check());
        // Waiting and then retrying shows that the block lasts across an await, not just at the
        // moment the lease was acquired.
        await Task.Delay(20);
        await RejectsAsync("second launcher remains blocked across awaited bootstrap interval", () => updater.Check());
        // Zero requests proves that the updater is refused before it fetches the manifest.
        Check("blocked competing updater makes no feed requests", feed.Requests == 0);
        // The token is tied to the service that issued it, not to the client folder.
        Rejects("Play token cannot authorize another service even same root", () => updater.TrustedInstalledFiles(play));
        Rejects("Play token readiness is bound to its service", () => updater.RequireReady(play));

        // Any content in this journal file stands for a pending recovery. RequireReady has to see
        // it even though the lease was acquired before the file existed.
        string journal = Path.Combine(root, ".galnolio-update/journal.json");
        File.WriteAllText(journal, "pending fixture recovery");
        Rejects("last pre-launch readiness check rejects newly pending recovery", () => owner.RequireReady(play));
        File.Delete(journal);
        owner.RequireReady(play);
        Check("same lease remains ready immediately before simulated game launch", true);

        // Calling Dispose a second time must not throw.
        play.Dispose();
        play.Dispose();
        Check("Play lease disposal is idempotent", true);
        Rejects("disposed Play token cannot supply execution expectations", () => owner.TrustedInstalledFiles(play));
        Rejects("disposed Play token cannot pass readiness", () => owner.RequireReady(play));

        // Once the lease is released, the updater locks normally, fetches once and plans the
        // single change.
        var plan = await updater.Check();
        Check("Update acquires lease normally after Play scope ends", plan.Changes.Count == 1 && feed.Requests == 1);

        // Acquiring a lease must refuse a pending recovery. The later acquire succeeding shows
        // that the failed attempt left no handle open.
        File.WriteAllText(journal, "pending fixture recovery");
        Rejects("Play acquire rejects pending recovery", () => owner.AcquirePlayLease());
        File.Delete(journal);
        using (var lease = owner.AcquirePlayLease())
        {
            owner.RequireReady(lease);
            Check("failed acquire releases its updater file handle", true);
        }
    }

    /// <summary>
    /// Stub HTTP handler that counts calls and always answers 200 with the same manifest bytes,
    /// whatever was requested.
    /// </summary>
    private sealed class Feed : HttpMessageHandler
    {
        private readonly byte[] manifest;
        public int Requests;

        public Feed(byte[] manifest)
        {
            this.manifest = manifest;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests++;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(manifest) });
        }
    }
}

internal static class Program
{
    /// <summary>
    /// WinForms needs a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        try
        {
            if (args.Length != 0 && args[0] == "--self-test")
            {
                // Makes UI exceptions propagate to the caller instead of showing the WinForms
                // error dialog, so a failure sets the exit code.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
                Environment.ExitCode = SelfTests.Run(args.Length > 1 ? args[1] : "self-test.json");
                return;
            }

            // The argument count must match exactly. A command with the wrong number of arguments
            // falls through and opens the normal launcher window.
            if (args.Length == 4 && args[0] == "--init-key")
            {
                PatchPublisher.InitializeKey(args[1], args[2]);
                File.WriteAllText(args[3], "Signing key created.");
                return;
            }
            if (args.Length == 7 && args[0] == "--publish-patch")
            {
                // long.Parse throws on a non-numeric release. The catch below then writes the
                // exception to args[6].
                PatchPublisher.Publish(args[1], args[2], args[3], long.Parse(args[4]), args[5]);
                File.WriteAllText(args[6], "Published and signed successfully.");
                return;
            }
            if (args.Length == 8 && args[0] == "--publish-reviewed")
            {
                PatchPublisher.PublishReviewed(args[1], args[2], args[3], args[4], long.Parse(args[5]), args[6]);
                File.WriteAllText(args[7], "Reviewed release published and signed successfully.");
                return;
            }
            if (args.Length == 2 && args[0] == "--startup-test")
            {
                Environment.ExitCode = VoiceStartupTests.Run(args[1]);
                return;
            }
            if (args.Length == 2 && args[0] == "--patch-test")
            {
                Environment.ExitCode = PatchTests
                    .Run(args[1])
                    .GetAwaiter()
                    .GetResult();
                return;
            }
            if (args.Length == 2 && args[0] == "--recovery-test")
            {
                Environment.ExitCode = RecoveryEntryTests.RunStandalone(args[1]);
                return;
            }
            if (args.Length == 2 && args[0] == "--play-integrity-test")
            {
                Environment.ExitCode = CriticalPlayTests.RunStandalone(args[1]);
                return;
            }
            if (args.Length == 3 && args[0] == "--patch-check")
            {
                using var patch = new PatchService(args[1]);
                // Runs the async check on the thread pool and blocks until it finishes. The
                // summary reports the total size of the files that changed.
                var plan = Task.Run(() => patch.Check()).GetAwaiter().GetResult();
                File.WriteAllText(args[2], JsonSerializer.Serialize(new
                {
                    plan.Manifest.Version,
                    plan.Manifest.Release,
                    Files = plan.Manifest.Files.Count,
                    Changes = plan.Changes.Count,
                    Bytes = plan.Changes.Sum(c => c.File.Size)
                }, PatchService.Json));
                return;
            }
            // The default client folder is the parent of the executable's folder. A relative
            // ClientDirectory setting is resolved against the executable folder, while a relative
            // --client value is resolved against the current directory. --client takes priority
            // over both.
            string home = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
            string preferencePath = Path.Combine(AppContext.BaseDirectory, "launcher-settings.json");
            var preferences = LauncherPreferences.Load(preferencePath);
            if (!string.IsNullOrWhiteSpace(preferences.ClientDirectory))
                home = Path.GetFullPath(preferences.ClientDirectory, AppContext.BaseDirectory);
            int clientIndex = Array.IndexOf(args, "--client");
            if (clientIndex >= 0 && clientIndex + 1 < args.Length)
                home = Path.GetFullPath(args[clientIndex + 1]);
            using var form = new LauncherForm(home, null, preferences, preferencePath);
            // Screenshot mode: shows the main form, or the settings dialog when --settings is
            // present. DoEvents lets the layout and first paint run before the window is drawn
            // into a bitmap and saved to the path that follows --render.
            int render = Array.IndexOf(args, "--render");
            if (render >= 0 && render + 1 < args.Length)
            {
                using var shown = args.Contains("--settings") ? form.BuildSettings() : form;
                shown.Show();
                Application.DoEvents();
                using var bitmap = new Bitmap(shown.Width, shown.Height);
                shown.DrawToBitmap(bitmap, new Rectangle(Point.Empty, shown.Size));
                bitmap.Save(args[render + 1]);
                shown.Close();
            }
            else
                Application.Run(form);
        }
        catch (Exception ex)
        {
            // These modes report an error by writing the full exception text to their last
            // argument and setting exit code 1. The recovery and play-integrity modes, the
            // self-test and the GUI instead show only the message in a dialog box.
            if (args.Length != 0 && (args[0] == "--publish-patch" || args[0] == "--publish-reviewed" ||
                args[0] == "--init-key" || args[0] == "--patch-test" || args[0] == "--patch-check" ||
                args[0] == "--startup-test"))
            {
                File.WriteAllText(args[^1], ex.ToString());
                Environment.ExitCode = 1;
                return;
            }
            MessageBox.Show(ex.Message, "ZalreZo", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Environment.ExitCode = 1;
        }
    }
}

// Shared interface colors, labels and dialog factory.
internal static class Theme
{
    public static readonly Color Navy = Color.FromArgb(9, 19, 32);
    public static readonly Color Panel = Color.FromArgb(15, 28, 44);
    public static readonly Color Gold = Color.FromArgb(224, 186, 112);
    public static readonly Color Text = Color.FromArgb(231, 233, 236);
    public static readonly Color Muted = Color.FromArgb(164, 178, 195);

    /// <summary>
    /// Mnemonics are off, so an ampersand in the text appears as written. The transparent
    /// background lets the parent's color show through.
    /// </summary>
    public static Label Label(string text, int x, int y, int width, int height,
        float size = 10, Color? color = null) => new()
    {
        Text = text,
        Bounds = new Rectangle(x, y, width, height),
        ForeColor = color ?? Text,
        BackColor = Color.Transparent,
        Font = new Font("Segoe UI", size),
        AutoSize = false,
        UseMnemonic = false
    };

    /// <summary>
    /// Reads owner.Icon, so the owner must not be null. The dialog opens centered on its owner and
    /// scales with the screen's DPI.
    /// </summary>
    public static Form Dialog(string title, Size size, Form owner) => new()
    {
        Text = title,
        ClientSize = size,
        BackColor = Navy,
        ForeColor = Text,
        Font = new Font("Segoe UI", 10),
        FormBorderStyle = FormBorderStyle.FixedDialog,
        MaximizeBox = false,
        MinimizeBox = false,
        StartPosition = FormStartPosition.CenterParent,
        Icon = owner.Icon,
        AutoScaleMode = AutoScaleMode.Dpi
    };

    /// <summary>
    /// The OK button is both the accept and the cancel button, so Enter and Escape each close the
    /// dialog. The dialog is modal and is disposed when it closes.
    /// </summary>
    public static void Notice(Form owner, string title, string text)
    {
        using var dialog = Dialog(title, new Size(510, 245), owner);
        dialog.Controls.Add(Label(title, 26, 22, 458, 35, 18, Gold));
        dialog.Controls.Add(Label(text, 28, 70, 454, 112, 10.5f));
        var ok = new GoldButton { Text = "OK", Bounds = new Rectangle(354, 191, 128, 35), DialogResult = DialogResult.OK };
        dialog.Controls.Add(ok);
        dialog.AcceptButton = ok;
        dialog.CancelButton = ok;
        dialog.ShowDialog(owner);
    }
}

// Owner-drawn gold button with a gradient fill.
internal sealed class GoldButton : Button
{
    /// <summary>
    /// Set while the pointer is over the button. It only changes the top color of a primary button.
    /// </summary>
    private bool hover;
    public GoldButton()
    {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Cursor = Cursors.Hand;
        BackColor = Theme.Navy;
        ForeColor = Theme.Gold;
        Font = new Font("Segoe UI", 10, FontStyle.Bold);
        AccessibleRole = AccessibleRole.PushButton;
        DoubleBuffered = true;
    }
    [System.ComponentModel.DefaultValue(false)]
    public bool Primary { get; set; }
    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnPaint(PaintEventArgs e)
    {
        // A 17-pixel minimum keeps the inner focus rectangle, which is Width − 16 wide, at least 1
        // pixel. At Width 17 it is 1 pixel and the primary inner frame is 6.
        if (Width < 17 || Height < 17) return;
        var graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The 1-pixel inset plus the 3-pixel reduction keeps the outline inside the client area,
        // because DrawRectangle draws one pixel past the width and height.
        var rectangle = new Rectangle(1, 1, Width - 3, Height - 3);
        // The gradient runs top to bottom. A primary button goes from light gold to dark amber and
        // is brighter at the top on hover. A secondary button uses dark blues whether or not it is
        // hovered.
        using var backgroundBrush = new LinearGradientBrush(rectangle,
            Primary ? (hover ? Color.FromArgb(255, 231, 163) : Color.FromArgb(244, 213, 144)) :
        Color.FromArgb(24, 41, 58), Primary ? Color.FromArgb(170, 113, 40) : Color.FromArgb(8, 19, 33), 90);
        graphics.FillRectangle(backgroundBrush, rectangle);
        using var border = new Pen(Enabled ? Theme.Gold : Color.DimGray);
        graphics.DrawRectangle(border, rectangle);
        if (Primary) graphics.DrawRectangle(border, new Rectangle(5, 5, Width - 11, Height - 11));
        // NoPrefix draws ampersands literally. EndEllipsis shortens text that does not fit, and
        // the text color turns gray when the button is disabled.
        TextRenderer.DrawText(graphics, Text, Font, rectangle,
            Enabled ? (Primary ? Color.FromArgb(45, 28, 11) : Theme.Gold) : Color.Gray,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine |
            TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        if (Focused) ControlPaint.DrawFocusRectangle(graphics, new Rectangle(8, 8, Width - 16, Height - 16), Theme.Gold, Theme.Navy);
    }
}

internal sealed class RoyalProgress : Control
{
    private int value;
    public RoyalProgress()
    {
        DoubleBuffered = true;
        AccessibleRole = AccessibleRole.ProgressBar;
    }
    [System.ComponentModel.DefaultValue(0)]
    public int Value
    {
        get => value;
        // Out-of-range values are clamped rather than rejected, so 150 is stored as 100 and −5 as
        // 0. The control is repainted after each change.
        set { this.value = Math.Clamp(value, 0, 100); Invalidate(); }
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        if (Width < 4 || Height < 4) return;
        var graphics = e.Graphics;
        graphics.Clear(Theme.Navy);
        var rectangle = new Rectangle(0, 0, Width - 1, Height - 1);
        using var border = new Pen(Theme.Gold);
        graphics.DrawRectangle(border, rectangle);
        // At zero only the border is drawn.
        if (value <= 0) return;
        // The fill width is proportional to the value: Width 204 at 50 gives 100 pixels. Math.Max
        // keeps small values visible, so Width 50 at 1 gives 46 × 1 / 100 = 0, which is raised to
        // 1.
        var fill = new Rectangle(2, 2, Math.Max(1, (Width - 4) * value / 100), Height - 4);
        using var brush = new LinearGradientBrush(fill, Color.FromArgb(112, 224, 255), Color.FromArgb(0, 97, 178), 90);
        graphics.FillRectangle(brush, fill);
    }
}
