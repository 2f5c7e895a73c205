/*
 * A borderless Windows Forms launcher that shows whether the game server can be reached, checks
 * game files and starts the game, and downloads, repairs and installs updates. The constructor
 * wires button clicks to async handlers. Play and UpdateClient share the updating flag and the
 * client field, and each builds a PatchService from patchFactory, so a running update blocks Play
 * and a folder change during a launch stops it. A 30-second timer and the Shown event both call
 * RefreshStatus. Layout and background painting scale positions from a fixed art canvas to the
 * current client size.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RalriRix;
internal sealed class LauncherForm : Form {
    private readonly Image background;
    /// <summary>
    /// Not readonly because the folder chooser in BuildSettings replaces it. Play compares
    /// references to this field to notice that replacement while it awaits.
    /// </summary>
    private ClientServices client;
    /// <summary>
    /// These delegates can be passed to the constructor, and it supplies a default when one is
    /// null. startVoice has no default: Play calls VoiceStartup.Start when it is null.
    /// </summary>
    private readonly Action<ProcessStartInfo> launchGame;
    private readonly Func<bool> gameRunning;
    private readonly Func<Task> startVoice;
    private readonly Func<string,PatchService> patchFactory;
    private readonly Action<Uri> openExternal;
    /// <summary>
    /// Replaced by a `with` copy only after that copy has been saved, so a failed save leaves the
    /// in-memory preferences as they were.
    /// </summary>
    private LauncherPreferences preferences;
    private readonly string preferencesPath;
    private static readonly Uri OfficialFacebook=new("https://www.facebook.com/p/example-game-page/");
    private readonly Label reach=new(),ready=new();
    private readonly GoldButton play=new(){Text="PLAY",Primary=true},settings=new(){Text="Settings"},repair=new(){Text="Repair files"},updates=new(){Text="Updates"},minimize=new(){Text="—"},close=new(){Text="×"};

    private readonly GoldButton[] news=new[]{new GoldButton{Text="ASCENDANT GEAR     ›"},new GoldButton{Text="MOUNT COLLECTION     ›"},new GoldButton{Text="PET PROGRESSION     ›"}};
    /// <summary>
    /// Ticks every 30,000 ms, or 30 seconds. It starts only after the Shown handler's first status
    /// refresh.
    /// </summary>
    private readonly System.Windows.Forms.Timer refresh=new(){Interval=30000};
    /// <summary>
    /// Stops RefreshStatus runs from overlapping when a tick arrives while an earlier server check
    /// is still awaiting.
    /// </summary>
    private bool refreshing;
    private readonly RoyalProgress downloadProgress=new();
    private readonly GoldButton cancelUpdate=new(){Text="Cancel",Visible=false};
    /// <summary>
    /// True for the whole of UpdateClient. Play returns at once while it is set, and FormClosing
    /// cancels the close and the update instead of closing.
    /// </summary>
    private bool updating;
    /// <summary>
    /// Non-null only while an update runs. The Cancel button and FormClosing cancel through it, and
    /// UpdateClient disposes it and sets it back to null.
    /// </summary>
    private CancellationTokenSource? updateCancellation;
    [DllImport("user32.dll")] static extern bool ReleaseCapture(); [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h,int m,IntPtr w,IntPtr l);
    public LauncherForm(string? root, Action<ProcessStartInfo>? launchGame = null, LauncherPreferences? preferences = null, string? preferencesPath=null, Func<Task>? startVoice = null, Func<bool>? gameRunning = null, Func<string,PatchService>? patchFactory = null, Action<Uri>? openExternal=null){
        background=Resources.Image("background.png");
        this.launchGame=launchGame ?? (info=>Process.Start(info));
        this.gameRunning=gameRunning ?? ClientServices.GameRunning;
        this.startVoice=startVoice;
        this.patchFactory=patchFactory ?? (path=>new PatchService(path));
        this.openExternal=openExternal ?? (url=>Process.Start(new ProcessStartInfo{FileName=url.AbsoluteUri,UseShellExecute=true}));
        this.preferences=preferences ?? new LauncherPreferences(null,960,600);
        this.preferencesPath=preferencesPath ?? Path.Combine(AppContext.BaseDirectory,"launcher-settings.json");
        // The minimum size is AppSize's minimum unless the work area minus margins is smaller,
        // with a floor of 320×240. For a 1366×728 work area that gives 800×500, and the saved size
        // is clamped to at most 1326×678, so 960×600 is kept.
        client=new(root); Text="RalriRix Online — Launcher"; Icon=Resources.Icon(); AutoScaleMode=AutoScaleMode.None; FormBorderStyle=FormBorderStyle.None; DoubleBuffered=true; BackColor=Theme.Navy; StartPosition=FormStartPosition.CenterScreen; var area=Screen.PrimaryScreen.WorkingArea; MinimumSize=new(Math.Min(AppSize.MinimumWidth,Math.Max(320,area.Width-40)),Math.Min(AppSize.MinimumHeight,Math.Max(240,area.Height-50))); ClientSize=new(Math.Clamp(this.preferences.Width,MinimumSize.Width,Math.Max(MinimumSize.Width,area.Width-40)),Math.Clamp(this.preferences.Height,MinimumSize.Height,Math.Max(MinimumSize.Height,area.Height-50)));
        foreach(var l in new[]{reach,ready}){l.BackColor=Theme.Panel;l.ForeColor=Theme.Muted;l.AutoSize=false;Controls.Add(l);}Controls.AddRange(new Control[]{play,settings,repair,updates,minimize,close,downloadProgress,cancelUpdate}.Concat(news).ToArray());
        reach.Text="Checking server…";ready.Text=client.Installed?"Ready to play":"Choose your game folder in Settings";
        // Sending WM_NCLBUTTONDOWN (0xA1) with HTCAPTION (2) after releasing the mouse capture
        // lets Windows drag the borderless form as if its title bar had been grabbed. Mono has no
        // user32, so elsewhere a press on the background leaves the window where it is.
        play.Click+=async(_,_)=>await Play(); settings.Click+=(_,_)=>Settings(); repair.Click+=async(_,_)=>await Repair(); updates.Click+=async(_,_)=>await UpdateClient(); cancelUpdate.Click+=(_,_)=>updateCancellation?.Cancel(); news[2].Text="NEWS & FACEBOOK     ›"; FormClosing+=(_,e)=>{ if(updating){ e.Cancel=true; updateCancellation?.Cancel(); ready.Text="Finishing safely. Please wait, then close the launcher."; } }; close.Click+=(_,_)=>Close(); minimize.Click+=(_,_)=>WindowState=FormWindowState.Minimized; news[0].Click+=(_,_)=>Theme.Notice(this,"Ascendant gear","Forge Ascendant equipment and Grade 13 attributes with Level 5 materials.\n\nA full qualifying armor and accessory set unlocks the Rank 10 appearance."); news[1].Click+=(_,_)=>Theme.Notice(this,"Mount collection","Explore Ascension with our custom mount collection.\n\nYour owned mounts and equipment are available inside the game."); news[2].Click+=(_,_)=>{try{this.openExternal(OfficialFacebook);}catch(Exception ex){Theme.Notice(this,"News & Facebook","Your browser could not open the official news page.\n\n"+ex.Message);}}; MouseDown+=(_,e)=>{ if(e.Button==MouseButtons.Left && OperatingSystem.IsWindows()){ ReleaseCapture(); SendMessage(Handle,0xA1,(IntPtr)2,IntPtr.Zero);} };
        Resize+=(_,_)=>LayoutControls();
        // An interrupted earlier update is recovered on a worker thread before the first status
        // check. The timer starts only if the form still exists after that await.
        Shown+=async(_,_)=>{ try { using var patch=this.patchFactory(client.Root); if(patch.NeedsRecovery){ await Task.Run(patch.Recover); ready.Text="Previous update recovered. Click Updates to check."; } } catch(Exception ex) { ready.Text=ex.Message; } await RefreshStatus(); if(!IsDisposed && !Disposing)refresh.Start(); };
        refresh.Tick += async (_,_) => await RefreshStatus();
        // A failed preference save is reported in the status line rather than thrown from the
        // event.
        ResizeEnd+=(_,_)=>{try{RememberSize();}catch(Exception){ready.Text="Launcher size could not be saved.";}};
        FormClosed+=(_,_)=>refresh.Stop();
        LayoutControls();
    }
    private void RememberSize()
    {
        // Nothing is saved while minimized or maximized, or below the minimum size. A window
        // shrunk to fit a small screen therefore does not overwrite the saved size.
        if(WindowState!=FormWindowState.Normal || ClientSize.Width<AppSize.MinimumWidth || ClientSize.Height<AppSize.MinimumHeight) return;
        var updated=preferences with {Width=ClientSize.Width,Height=ClientSize.Height};
        updated.Save(preferencesPath);
        preferences=updated;
    }
    internal void ApplyLauncherSize(LauncherSize size)
    {
        // Only sizes from LauncherSize.All are accepted, matched by the type's equality.
        if(!LauncherSize.All.Contains(size)) throw new ArgumentException("Choose a launcher size from the list.");
        var area=Screen.FromControl(this).WorkingArea;
        // Each dimension is capped at the work area minus 40 and 50 pixels, but never below the
        // minimum size. With a 1280×680 area, a 1100×688 choice becomes 1100×630.
        ClientSize=new Size(Math.Min(size.Width,Math.Max(MinimumSize.Width,area.Width-40)),Math.Min(size.Height,Math.Max(MinimumSize.Height,area.Height-50)));
        // Moves the window back inside the work area after resizing. The Math.Max keeps the clamp
        // range valid when the window is larger than the area.
        Location=new Point(Math.Clamp(Left,area.Left,Math.Max(area.Left,area.Right-Width)),Math.Clamp(Top,area.Top,Math.Max(area.Top,area.Bottom-Height)));
        RememberSize();
    }
    /// <summary>
    /// Returns Win32 hit-test codes for an 8-pixel border band: 10–12 and 15 for the sides, 13, 14,
    /// 16 and 17 for the corners, and 0 for none. Corners are tested first, so on a 960×600 client
    /// the point (955,3) is both top and right and gives 14.
    /// </summary>
    internal static int ResizeEdge(Point p,Size size)
    {
        const int Br=8;
        // Points outside the client give 0, leaving the hit-test result unchanged.
        if(p.X<0||p.Y<0||p.X>=size.Width||p.Y>=size.Height) return 0;
        bool left=p.X<Br,right=p.X>=size.Width-Br,top=p.Y<Br,bottom=p.Y>=size.Height-Br;
        if(top&&left) return 13; if(top&&right) return 14; if(bottom&&left) return 16; if(bottom&&right) return 17;
        if(top) return 12; if(bottom) return 15; if(left) return 10; if(right) return 11;
        return 0;
    }
    protected override void WndProc(ref Message m)
    {
        // The default handler runs first. Only its answer of "client area" in the normal window
        // state is turned into a resize edge, so buttons and maximized windows behave normally.
        base.WndProc(ref m);
        const int HitTest=0x0084,HtClient=1;
        if(m.Msg==HitTest && m.Result==(IntPtr)HtClient && WindowState==FormWindowState.Normal)
        {
            long value=m.LParam.ToInt64();
            // LParam packs screen X and Y as signed 16-bit halves. Casting to short keeps negative
            // coordinates on monitors left of or above the primary one.
            var point=PointToClient(new Point(unchecked((short)(value&0xffff)),unchecked((short)((value>>16)&0xffff))));
            int edge=ResizeEdge(point,ClientSize);
            if(edge!=0) m.Result=(IntPtr)edge;
        }
    }
    /// <summary>
    /// Art-canvas boxes are scaled to the client. At 960×600, sx is about 0.8727 and sy about
    /// 0.8721, so the play box 407,607,290,57 becomes about 355,529,253,49 and its 24-point font
    /// about 20.9. A new Font is made only when size, family or style differ.
    /// </summary>
    private void Place(Control c,int x,int y,int w,int h,float font=10){float sx=(float)ClientSize.Width/AppSize.ArtWidth,sy=(float)ClientSize.Height/AppSize.ArtHeight;c.Bounds=new Rectangle((int)(x*sx),(int)(y*sy),(int)(w*sx),(int)(h*sy));float rendered=Math.Max(1,font*Math.Min(sx,sy));string family=ReferenceEquals(c,play)?"Georgia":"Segoe UI";FontStyle style=c is Button?FontStyle.Bold:FontStyle.Regular;if(Math.Abs(c.Font.SizeInPoints-rendered)>.001f||c.Font.Name!=family||c.Font.Style!=style)c.Font=new Font(family,rendered,style);}
    /// <summary>
    /// Skipped when minimized or zero-sized, since the scale factors would be zero or meaningless.
    /// </summary>
    private void LayoutControls(){ if(WindowState==FormWindowState.Minimized||ClientSize.Width<=0||ClientSize.Height<=0)return;
        Place(minimize,1005,17,33,28,14);Place(close,1045,17,33,28,17);
        // The three news tiles sit 296 art pixels apart, at x 114, 410 and 706.
        for(int i=0;i<news.Length;i++)Place(news[i],114+i*296,420,280,68,12);
        Place(reach,117,505,850,24,10); Place(ready,117,536,740,34,10);Place(downloadProgress,118,578,865,12,10);Place(cancelUpdate,867,536,112,31,10);Place(play,407,607,290,57,24); Place(settings,117,617,126,37);Place(updates,256,617,137,37);Place(repair,711,617,272,37);Invalidate(); }
    protected override void OnPaintBackground(PaintEventArgs e) { if(WindowState==FormWindowState.Minimized||ClientSize.Width<=0||ClientSize.Height<=0)return;
    var g=e.Graphics; g.InterpolationMode=InterpolationMode.HighQualityBicubic; g.DrawImage(background,ClientRectangle);
    // After this transform the shapes below are drawn in art-canvas coordinates. Restore removes
    // the transform before other painting.
    var old=g.Save(); g.ScaleTransform((float)ClientSize.Width/AppSize.ArtWidth,(float)ClientSize.Height/AppSize.ArtHeight);
    // Alpha 224 makes the status panel mostly opaque over the background image.
    using (var curtain = new SolidBrush(Color.FromArgb(224, 9, 19, 32))) g.FillRectangle(curtain, 105, 496, 889, 101);
    using var stroke=new Pen(Theme.Gold,1); g.DrawRectangle(stroke,105,496,889,101);
    g.DrawLine(stroke,115,394,420,394); g.DrawLine(stroke,680,394,985,394); using var title=new Font("Georgia",19); using var goldText=new SolidBrush(Theme.Gold);
    g.TextRenderingHint=TextRenderingHint.AntiAliasGridFit; g.DrawString("ASCENSION",title,goldText,457,377);g.Restore(old);}
    /// <summary>
    /// The timer and background image belong to this form and are released with it.
    /// </summary>
    protected override void Dispose(bool disposing){ if(disposing){ refresh.Dispose();background.Dispose();} base.Dispose(disposing); }
    /// <summary>
    /// When the game is not installed, reachable is false without any network call. Exceptions only
    /// change the text, and the finally block always clears the guard.
    /// </summary>
    private async Task RefreshStatus() { if(refreshing || IsDisposed) return; refreshing=true; try { var reachable=client.Installed && await client.Reachable(); if(!IsDisposed){ reach.Text=reachable ? "●  Ascension server reachable" : "●  Ascension server unavailable"; reach.ForeColor=reachable? Color.FromArgb(134,211,166): Color.FromArgb(224,154,136); } } catch { if(!IsDisposed) reach.Text="Server status unavailable"; } finally { refreshing=false; } }
    private async Task Play(){ if(updating || !play.Enabled)return; play.Enabled=false; try {
        // The client and the running state are captured before the awaits so they can be compared
        // later.
        var selectedClient=client; bool alreadyRunning=gameRunning();
        // The lease lives until Play returns. The same lease is passed to verification and to
        // RequireReady just before launch.
        using var patch=patchFactory(selectedClient.Root);using var playLease=patch.AcquirePlayLease();
        // Verification runs on a worker thread. The verified result stays open until launch and
        // hands its TrustedFiles to the default voice startup.
        ready.Text="Checking game files…";using var verified=await Task.Run(()=>patch.VerifyForPlay(playLease));if(IsDisposed||Disposing)return;
        if(!ReferenceEquals(client,selectedClient)){ready.Text="Game folder changed. Click Play again.";return;}
        ready.Text="Preparing voice…";
        await(startVoice is null ? VoiceStartup.Start(selectedClient.Root,verified.TrustedFiles) : startVoice());
        if(IsDisposed||Disposing)return;
        if(!ReferenceEquals(client,selectedClient)){ready.Text="Game folder changed. Click Play again.";return;}
        patch.RequireReady(playLease);
        // If the game was not running at the start but is now, another window launched it during
        // the checks, so no second copy is started. A game already running at the start does not
        // block the launch.
        if(!alreadyRunning && gameRunning()) {
            ready.Text="The game was opened in another window.";
            return;
        }
        // The launcher minimizes itself once the process start has been requested.
        launchGame(selectedClient.LaunchInfo());ready.Text="Game launched. Enjoy Ascension.";WindowState=FormWindowState.Minimized;
    } catch(Exception ex){ if(!IsDisposed && !Disposing) Theme.Notice(this,"Unable to start the game",ex.Message); } finally { if(!IsDisposed) play.Enabled=true; } }
    /// <summary>
    /// The dialog is modal and disposed when it closes.
    /// </summary>
    private void Settings(){using var dialog=BuildSettings();dialog.ShowDialog(this);}
    /// <summary>
    /// SelectedIndex is −1 when the current client size matches no listed size, and the status
    /// label then shows the actual size.
    /// </summary>
    internal Form BuildSettings(){var f=Theme.Dialog("Launcher settings",new Size(590,475),this);f.Controls.Add(Theme.Label("LAUNCHER SETTINGS",25,20,540,38,19,Theme.Gold));f.Controls.Add(Theme.Label("Launcher window size",28,74,530,25,11,Theme.Gold));var choices=new ComboBox{Bounds=new Rectangle(28,108,532,34),DropDownStyle=ComboBoxStyle.DropDownList,Font=new Font("Segoe UI",11)};choices.Items.AddRange(LauncherSize.All);f.Controls.Add(choices);choices.SelectedIndex=Array.FindIndex(LauncherSize.All,p=>p.Width==ClientSize.Width&&p.Height==ClientSize.Height);
        var note=Theme.Label("Choose a size or drag the launcher’s edges and corners.\n\nThe game keeps its own window size and graphics controls.",28,169,530,89,10,Theme.Muted);f.Controls.Add(note);var status=Theme.Label(choices.SelectedIndex<0?$"Current launcher size: {ClientSize.Width} × {ClientSize.Height}":"",28,298,530,48,10,Theme.Muted);f.Controls.Add(status);
        // The chosen folder must pass CanUpdate before anything changes. The preference is saved
        // before client is replaced, so a failed save keeps the old folder.
        var folder=new GoldButton{Text="Choose game folder",Bounds=new Rectangle(28,352,218,36)};folder.Click+=(_,_)=>{try{using var dialog=new FolderBrowserDialog();dialog.Description="Select your RalriRix game folder";dialog.UseDescriptionForTitle=true;if(dialog.ShowDialog(f)==DialogResult.OK){var candidate=new ClientServices(dialog.SelectedPath);using var patch=patchFactory(candidate.Root);if(!candidate.CanUpdate(patch)){status.Text="Choose a game folder with config.ini and the game or its signed installation record.";return;}var updated=preferences with {ClientDirectory=candidate.Root};updated.Save(preferencesPath);preferences=updated;client=candidate;status.Text="Game folder selected.";ready.Text=client.Installed?"Ready to play":"Game executable missing. Click Updates to check and repair files.";}}catch(Exception ex){status.Text=ex.Message;}};f.Controls.Add(folder);
        var apply=new GoldButton{Text="Apply",Primary=true,Bounds=new Rectangle(324,411,112,37)};var close=new GoldButton{Text="Close",Bounds=new Rectangle(449,411,112,37),DialogResult=DialogResult.Cancel};f.Controls.AddRange(new Control[]{apply,close});f.CancelButton=close;
        // Errors, including ApplyLauncherSize's rejection, appear in the dialog's status label.
        apply.Click+=(_,_)=>{try{if(choices.SelectedItem is not LauncherSize size){status.Text="Select a launcher size first.";return;}ApplyLauncherSize(size);status.Text="Launcher resized and saved. Game settings were not changed.";}catch(Exception ex){status.Text=ex.Message;}};
        return f;}
    private async Task Repair()=>await UpdateClient(reviewedRepair:true);
    /// <summary>
    /// Every action button is disabled for the duration. The Progress object is created on the UI
    /// thread, so its callback updates labels there, with the percent clamped to 0–100. A
    /// cancellation counts as user-initiated only when this source was cancelled, and otherwise is
    /// reported as a timeout.
    /// </summary>
    private async Task UpdateClient(bool reviewedRepair=false){ if(updating)return;updating=true;play.Enabled=false;settings.Enabled=false;repair.Enabled=false;updates.Enabled=false;cancelUpdate.Visible=true;downloadProgress.Value=0;updateCancellation=new CancellationTokenSource();var progress=new Progress<PatchProgress>(p=>{if(!IsDisposed){ready.Text=p.Message;downloadProgress.Value=Math.Clamp(p.Percent,0,100);}});
        // CanUpdate and Check run on worker threads with the update token. An empty change list
        // means up to date, and the bar is filled.
        try{using var patch=patchFactory(client.Root);if(!await Task.Run(()=>client.CanUpdate(patch))){ready.Text="Choose your game folder in Settings. It needs config.ini and the game or its signed installation record.";return;}var plan=await Task.Run(()=>patch.Check(progress,updateCancellation.Token));if(plan.Changes.Count==0){ready.Text="Up to date · "+plan.Manifest.Version;downloadProgress.Value=100;return;}
            // Changed bundled files are evidence that we cannot explain. Preserve
            // them by default; only an explicit repair replaces them, while always
            // keeping verified safety copies.
            var localEdits=plan.Changes.Where(c=>c.LocalEdit).ToList();
            // An ordinary update stops when local edits exist. Repair lists at most 8 paths, so 11
            // edits show 8 names then "…and 3 more". No is the default button.
            if(localEdits.Count>0){if(!reviewedRepair){ready.Text=$"Preserved {localEdits.Count:N0} locally changed file(s). Use Repair files to review them.";return;}var names=string.Join("\n",localEdits.Take(8).Select(c=>c.File.Path));if(localEdits.Count>8)names+=$"\n…and {localEdits.Count-8:N0} more";if(MessageBox.Show(this,"These files differ from a released build:\n\n"+names+"\n\nRestore the current release? Verified safety copies will be kept.","Review changed files",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes){ready.Text="Local changes preserved.";return;}}
            // Installing is refused while the game runs. The final argument allows replacing local
            // edits only when a confirmed repair found some.
            if(gameRunning()){ready.Text=$"{plan.Changes.Count:N0} file(s) need updating. Close all game windows, then click Updates.";return;}ready.Text=$"Updating {plan.Changes.Count:N0} files…";await Task.Run(()=>patch.Install(plan,progress,updateCancellation.Token,reviewedRepair&&localEdits.Count>0));ready.Text="Updated · "+plan.Manifest.Version+" · ready to play";
        }catch(OperationCanceledException ex) when(updateCancellation.IsCancellationRequested){ready.Text="Download cancelled. Click Updates to retry.";}catch(OperationCanceledException){ready.Text="Update service timed out. Click Updates to retry.";}catch(HttpRequestException){ready.Text="Could not reach the World 1 update service. Check your internet connection and click Updates to retry.";}catch(Exception ex){ready.Text=ex.Message;}finally{updating=false;updateCancellation?.Dispose();updateCancellation=null;if(!IsDisposed){play.Enabled=true;settings.Enabled=true;repair.Enabled=true;updates.Enabled=true;cancelUpdate.Visible=false;}}
    }
}
/// <summary>
/// Art dimensions are the canvas that Place and OnPaintBackground scale from. The minimums bound
/// both the startup size and what RememberSize saves.
/// </summary>
file static class AppSize { public const int ArtWidth=1100, ArtHeight=688, MinimumWidth=800, MinimumHeight=500; }
