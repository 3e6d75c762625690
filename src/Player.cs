/*
 * Runs as a tray application that keeps a wallpaper surface on the desktop. Commands come from the
 * start argument, the command window and the library window. Each is chained onto one task queue,
 * so only one runs at a time. Each command resolves to a Work: the saved choice, the built-in
 * Golden Line, a fetched package, a local file or an owned account item. Apply shows it, saves the
 * choice and starts a thumbnail capture. A two-second timer takes the queue to refresh online
 * works, rebuild a detached surface and pause rendering. ExitThreadCore sets closing, which the
 * queued steps check.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;

namespace IxleVel;

internal sealed class Player : ApplicationContext
{
    private readonly NotifyIcon tray;
    private readonly ContextMenuStrip menu = new();
    private readonly CommandWindow commands = new();
    /// <summary>
    /// Tick runs every 2000 ms on the UI thread.
    /// </summary>
    private readonly System.Windows.Forms.Timer check = new() { Interval = 2000 };
    /// <summary>
    /// Holds the last applied choice as "account:" plus slug, "link:" plus key, or the bare key;
    /// read back on "" and --start.
    /// </summary>
    private readonly string currentFile = Path.Combine(Library.Data, "selected.txt");
    private LibraryWindow? collection;
    private readonly System.Drawing.Icon icon;
    private DesktopSurface? surface;
    private Work? current;
    /// <summary>
    /// Device name of the chosen screen, kept only in memory; null or a name no longer present
    /// falls back to the primary screen.
    /// </summary>
    private string? display;
    private readonly StudioAccount account = new();
    /// <summary>
    /// Time of the last apply or successful refresh; Tick re-fetches an online work once five
    /// minutes have passed.
    /// </summary>
    private DateTime lastOnline = DateTime.UtcNow;
    /// <summary>
    /// Tail of the command chain; each new step awaits the previous one, so steps never overlap.
    /// </summary>
    private Task queue = Task.CompletedTask;
    /// <summary>
    /// ready is true only after the surface's Initialize has completed.
    /// </summary>
    private bool paused, locked, lowPower, refreshing, closing, ready, actualVideo, priorCoverage;
    private int coveredTicks;

    public Player(string first)
    {
        // Leftover session folders from an earlier run are wiped so each start begins with no
        // stored browser session; files still held by a lingering helper are left.
        Directory.CreateDirectory(Library.Data);
        foreach (string name in new[] { "Session", "AccountSession" })
        {
            string path = Path.Combine(Library.Data, name);
            try { if (Directory.Exists(path)) Directory.Delete(path, true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath)!;
        tray = new NotifyIcon
        {
            Icon = icon,
            Text = "Obvilia Studio",
            Visible = true,
            ContextMenuStrip = menu
        };
        tray.DoubleClick += (_, _) => ShowLibrary();
        menu.Opening += (_, _) => BuildMenu();
        // Received is raised inside the command window's message handling; posting the quit lets
        // exit, which disposes that window, run after the handler returns.
        commands.Received += value =>
        {
            if (value == "--quit")
                System.Threading.SynchronizationContext.Current!.Post(_ => ExitThread(), null);
            else Enqueue(value);
        };
        // These static events are unsubscribed in ExitThreadCore.
        SystemEvents.SessionSwitch += OnSession;
        SystemEvents.DisplaySettingsChanged += DisplaysChanged;
        check.Tick += (_, _) => Tick();
        check.Start();
        Enqueue(first);
    }

    private void OnSession(object? s, SessionSwitchEventArgs e)
    {
        // Other switch reasons leave locked unchanged.
        if (e.Reason == SessionSwitchReason.SessionLock) locked = true;
        if (e.Reason == SessionSwitchReason.SessionUnlock) locked = false;
    }

    private void DisplaysChanged(object? sender, EventArgs e)
    {
        // BeginInvoke runs Place on the surface's UI thread, and closing is checked again when it
        // runs.
        if (surface != null && !surface.IsDisposed && surface.IsHandleCreated)
            surface.BeginInvoke(new Action(() => { if (!closing) surface.Place(ScreenForUse()); }));
    }

    private void Enqueue(string command) => queue = ProcessAfter(queue, command);
    private async Task ProcessAfter(Task preceding, string command)
    {
        // Yield makes the step run later, so a command received inside an event handler never runs
        // within that handler.
        await Task.Yield();
        await preceding;
        if (closing) return;
        try { await Process(command); }
        catch (Exception ex)
        {
            // Failures are shown as a tray balloon; a missing WebView2 runtime gets its own
            // message.
            if (!closing)
                Notify(ex is WebView2RuntimeNotFoundException
                    ? "Microsoft Edge WebView2 Runtime is required."
                    : ex.Message);
        }
    }
    private void Notify(string msg) => tray.ShowBalloonTip(6500, "IxleVel", msg, ToolTipIcon.Info);
    private Screen ScreenForUse() => Screen.AllScreens.FirstOrDefault(s => s.DeviceName == display) ?? Screen.PrimaryScreen!;
    private async Task EnsureSurface()
    {
        // An existing surface is reused only when it is alive, has a handle and finished
        // initializing; otherwise a new one replaces it.
        if (surface?.IsDisposed == false && surface.IsHandleCreated && ready) return;
        var oldSurface = surface;
        surface = new DesktopSurface();
        // ready is cleared before the old surface goes, so Tick and thumbnail capture skip while
        // it is rebuilt.
        ready = false;
        oldSurface?.Dispose();
        try
        {
            surface.Place(ScreenForUse());
            surface.Show();
            surface.Place(ScreenForUse());
            await surface.Initialize();
            ready = true;
        }
        catch
        {
            // On failure the surface is discarded so the next call builds a fresh one, and the
            // exception reaches the caller's notification.
            surface.Dispose();
            surface = null;
            throw;
        }
    }
    private async Task Apply(Work work)
    {
        await EnsureSurface();
        // Applying resets pause, the covered count and the online timer for the new work.
        paused = false;
        current = work;
        coveredTicks = 0;
        lastOnline = DateTime.UtcNow;
        surface!.Pause(false);
        actualVideo = UseVideo();
        surface.Select(current, actualVideo);
        if (collection != null && !collection.IsDisposed) collection.RefreshWorks(work);
        // An account work with slug "x" is saved as "account:x"; an online work as "link:" plus
        // its key; a local one as its key.
        Library.AtomicWrite(currentFile, System.Text.Encoding.UTF8.GetBytes(work.AccountSlug != null
            ? "account:" + work.AccountSlug
            : (work.RuntimeUrl == null ? "" : "link:") + work.Key));
        tray.Text = "Obvilia Studio";
        // Not awaited; the capture runs on its own after Apply returns.
        CaptureThumbnail(work);
    }
    private async void CaptureThumbnail(Work work)
    {
        try
        {
            string file = Library.Thumbnail(work);
            // The Golden Line, account items and works that already have a thumbnail are
            // never captured.
            if (work.Key == Library.GoldenLine.Key || work.AccountSlug != null ||
                File.Exists(file)) return;
            // After the wait, another Apply may have run, so the work and surface are checked
            // again, and again after the capture.
            await Task.Delay(1700);
            if (closing || current != work || !ready) return;
            byte[] png = await surface!.Thumbnail();
            if (closing || current != work) return;
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            Library.AtomicWrite(file, png);
            if (collection != null && !collection.IsDisposed) collection.RefreshWorks(work);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or ArgumentException or System.Runtime.InteropServices.COMException or UnauthorizedAccessException) { }
    }
    private async Task Process(string command)
    {
        // Handles --quit when it arrives as the first argument or a queued command.
        if (command == "--quit") { ExitThread(); return; }
        if (command == "obvilia-studio://library" || command == "obvilia-studio://library/")
        { ShowLibrary(); return; }
        foreach (var section in new[] { "games", "apps", "wallpapers" })
            if (command == "obvilia-studio://library/" + section)
            {
                ShowLibrary();
                collection!.SelectSection(section);
                return;
            }
        if (command is "--library" or "ixlevel://library" or "ixlevel://library/")
        { ShowLibrary(); return; }
        // Does nothing unless the surface is ready.
        if (command == "--capture") { if (ready) await surface!.CaptureDiagnostic(); return; }
        Work work;
        // "" and --start both restore the saved choice; "" also opens the library.
        if (command is "" || command == "--start")
        {
            // With no saved choice, this falls back to the built-in Golden Line; an unknown key
            // does the same below.
            string key = File.Exists(currentFile) ? File.ReadAllText(currentFile) : Library.GoldenLine.Key;
            // If an account or link fetch below fails, the work chosen here is kept and a balloon
            // asks the user to reconnect.
            work = Library.Installed().FirstOrDefault(x => x.Key == key) ?? Library.GoldenLine;
            if (command == "") ShowLibrary();
            if (key.StartsWith("account:", StringComparison.Ordinal) && account.Connected)
            {
                // Substring(8) removes the eight characters of "account:"; this runs only while
                // signed in.
                try { work = await FetchOwned(key.Substring(8)); }
                catch (Exception)
                {
                    Notify(T(
                        "Open Studio to renew access.",
                        "스튜디오에서 이용 권한을 다시 확인하세요.",
                        "スタジオでアクセスを確認してください。"));
                }
            }
            else if (key.StartsWith("link:", StringComparison.Ordinal))
            {
                var link = Library.Linked().FirstOrDefault(x => "link:" + x.Key == key);
                if (link != null)
                {
                    try { work = Library.Install(await Library.Fetch(link.RuntimeUrl!), link.RuntimeUrl, null); }
                    catch (Exception) { Notify(T("Open your Studio library to reconnect.", "스튜디오 보관함에서 다시 연결하세요.", "スタジオライブラリで再接続してください。")); }
                }
            }
        }
        else if (command is "ixlevel://apply/golden-line" or "ixlevel://apply/golden-line/")
            work = Library.GoldenLine;
        else if (command.StartsWith("ixlevel:", StringComparison.OrdinalIgnoreCase))
        {
            // PackageUrl checks the command and turns it into the package URL that is fetched and
            // installed.
            var uri = Library.PackageUrl(command);
            work = Library.Install(await Library.Fetch(uri), uri, null);
        }
        else if (Path.IsPathRooted(command) && !command.StartsWith(@"\\", StringComparison.Ordinal)
                 && Path.GetExtension(command).Equals(".obviliawall", StringComparison.OrdinalIgnoreCase))
        {
            using var file = File.OpenRead(command);
            work = Library.Install(await Library.ReadLimited(file), null, null);
        }
        else throw new InvalidDataException("Unsupported wallpaper.");
        await Apply(work);
        Notify(work.Title + " · " + work.Creator);
    }
    /// <summary>
    /// Video is used when the Video mode setting is on or the machine runs on battery.
    /// </summary>
    private bool UseVideo()
    {
        // Mono's X11 driver has no power status; there the Video mode setting alone decides.
        try { return lowPower || SystemInformation.PowerStatus.PowerLineStatus == PowerLineStatus.Offline; }
        catch (NotImplementedException) { return lowPower; }
    }
    private async void Tick()
    {
        // Skips while a previous tick or any queued command is still running.
        if (!ready || closing || current == null || refreshing || !queue.IsCompleted) return;
        refreshing = true;
        // The tick holds the queue until it ends, so a command that arrives meanwhile waits for it.
        var turn = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        queue = turn.Task;
        try
        {
            // Online works are re-fetched every five minutes; if the fetch fails and the work is
            // still current, it falls back to the Golden Line.
            if (current.RuntimeUrl != null && DateTime.UtcNow - lastOnline > TimeSpan.FromMinutes(5))
            {
                var work = current;
                try
                {
                    // Account works are re-fetched through the account; other online works through
                    // their package URL.
                    var refreshed = work.AccountSlug == null
                        ? Library.Install(await Library.Fetch(work.RuntimeUrl), work.RuntimeUrl, null)
                        : await FetchOwned(work.AccountSlug);
                    // The result is used only if the work is still current; it is re-applied only
                    // when its hash changed.
                    if (work == current)
                    {
                        lastOnline = DateTime.UtcNow;
                        if (refreshed.Hash != work.Hash) await Apply(refreshed);
                    }
                }
                catch
                {
                    if (work == current)
                    {
                        await Apply(Library.GoldenLine);
                        Notify("Open Studio to renew access to your wallpaper.");
                    }
                }
            }
            // A surface detached from its shell parent, for example after Explorer restarts, is
            // rebuilt by applying the work again; clearing ready makes EnsureSurface build a new one.
            if (surface!.IsDisposed || !surface.IsHandleCreated || Shell.GetParent(surface.Handle) == IntPtr.Zero) { ready = false; await Apply(current); return; }
            bool rawCovered = Shell.OtherAppCovers(ScreenForUse().Bounds);
            // Counts consecutive covered ticks: the first covered tick gives 0, the second 1, the
            // third 2, which halts rendering; one uncovered tick resets it to 0.
            coveredTicks = rawCovered && priorCoverage ? coveredTicks + 1 : 0;
            priorCoverage = rawCovered;
            // && binds tighter than ||, so coverage pauses only after the count reaches 2, while
            // paused or locked pause at once.
            bool halted = paused || locked || rawCovered && coveredTicks >= 2;
            surface.Pause(halted);
            // Switching between video and live rendering on power changes applies only to the
            // Golden Line, and only while it is running.
            if (!halted && current.Key == Library.GoldenLine.Key && actualVideo != UseVideo())
            {
                actualVideo = UseVideo();
                surface.Select(current, actualVideo);
            }
        }
        catch (Exception ex) { Notify(ex.Message); }
        finally { refreshing = false; turn.SetResult(true); }
    }

    /// <summary>
    /// Works chosen in the library window join the same queue; online ones are fetched again before
    /// they are applied.
    /// </summary>
    private void Choose(Work work) => queue = ApplyAfter(queue, work);
    private async Task ApplyAfter(Task preceding, Work work)
    {
        await preceding;
        try
        {
            if (work.RuntimeUrl != null)
                work = Library.Install(await Library.Fetch(work.RuntimeUrl), work.RuntimeUrl, null);
            if (!closing) await Apply(work);
        }
        catch (Exception ex) { if (!closing) Notify(ex.Message); }
    }

    private async Task<Work> FetchOwned(string slug)
    {
        // The generation is captured before the fetch; a sign-in or sign-out meanwhile changes it,
        // and the result is discarded with OperationCanceledException.
        int generation = account.Generation;
        Uri url = await account.Playback(slug);
        byte[] bytes = await Library.Fetch(url);
        if (!account.Connected || account.Generation != generation) throw new OperationCanceledException();
        return Library.Install(bytes, url, slug);
    }
    private async Task ApplyOwnedAfter(Task preceding, string slug)
    {
        await preceding;
        try
        {
            var work = await FetchOwned(slug);
            // The owned work is applied only if the account is still signed in.
            if (!closing && account.Connected) await Apply(work);
        }
        catch (Exception ex) { if (!closing) Notify(ex.Message); }
    }
    private async Task LeaveAccount(Task preceding)
    {
        await preceding;
        // Leaving the account swaps any owned work back to the Golden Line before its session
        // folder is deleted.
        if (!closing && current?.AccountSlug != null)
            try { await Apply(Library.GoldenLine); } catch (Exception ex) { Notify(ex.Message); }
        string source = Path.Combine(Library.Data, "AccountSession");
        try { if (Directory.Exists(source)) Directory.Delete(source, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
    private void ShowLibrary()
    {
        // The window is created on first use or after it is disposed; its callbacks all go through
        // the queue.
        if (collection == null || collection.IsDisposed)
            collection = new LibraryWindow(icon, Choose, Enqueue, account,
                slug => queue = ApplyOwnedAfter(queue, slug),
                () => queue = LeaveAccount(queue));
        collection.RefreshWorks(current);
        if (collection.WindowState == FormWindowState.Minimized) collection.WindowState = FormWindowState.Normal;
        collection.Show();
        collection.Activate();
    }

    internal static string T(string en, string ko, string ja)
    {
        // Chooses by the two-letter UI language: "ko" Korean, "ja" Japanese, anything else
        // English.
        return System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName switch
        {
            "ko" => ko,
            "ja" => ja,
            _ => en
        };
    }

    private void BuildMenu()
    {
        // The menu is rebuilt on every opening; old items are removed and disposed one at a time.
        while (menu.Items.Count > 0) { var item = menu.Items[0]; menu.Items.RemoveAt(0); item.Dispose(); }
        menu.Items.Add(T("Open my library", "내 보관함 열기", "マイライブラリを開く"), null, (_, _) => ShowLibrary());
        var displays = new ToolStripMenuItem(T("Display", "모니터", "ディスプレイ"));
        foreach (var screen in Screen.AllScreens)
        {
            // Compares with ScreenForUse, so the primary screen shows as checked when no display
            // is chosen.
            var item = new ToolStripMenuItem(screen.DeviceName) { Checked = screen.DeviceName == ScreenForUse().DeviceName };
            // Moves the surface at once; the choice lasts only until exit.
            item.Click += (_, _) => { display = screen.DeviceName; surface?.Place(screen); };
            displays.DropDownItems.Add(item);
        }
        menu.Items.Add(displays);
        menu.Items.Add(T("Artist and license", "작가 및 라이선스", "作者とライセンス"), null, (_, _) =>
        {
            if (current == null) return;
            string rights = current.Key == Library.GoldenLine.Key ? "MIT · https://artist.example/golden-line" : current.Rights;
            MessageBox.Show(current.Title + "\n" + current.Creator + "\n\n" + rights +
                (current.Source?.notices == null ? "" : "\n\n" + current.Source.notices), "IxleVel");
        });
        // Enabled only for the Golden Line; toggling calls Tick so the change applies now, unless
        // Tick is busy.
        menu.Items.Add(new ToolStripMenuItem(T("Video mode", "저전력 영상 모드", "省電力動画モード"), null, (_, _) => { lowPower = !lowPower; Tick(); })
        { Checked = lowPower, Enabled = current?.Key == Library.GoldenLine.Key });
        menu.Items.Add(new ToolStripMenuItem(T("Pause", "일시 정지", "一時停止"), null, (_, _) => { paused = !paused; Tick(); }) { Checked = paused });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(T("Quit", "종료", "終了"), null, (_, _) => ExitThread());
    }
    protected override void ExitThreadCore()
    {
        // closing is set first so pending queue steps, display changes and thumbnail captures stop
        // before the parts they use are disposed.
        closing = true;
        check.Stop();
        check.Dispose();
        SystemEvents.SessionSwitch -= OnSession;
        SystemEvents.DisplaySettingsChanged -= DisplaysChanged;
        collection?.Close();
        tray.Visible = false;
        tray.Dispose();
        menu.Dispose();
        icon.Dispose();
        surface?.Dispose();
        commands.Dispose();
        try
        {
            // Session folders are deleted again on exit; folders still in use are left for the
            // next start.
            foreach (string name in new[] { "Session", "AccountSession" })
            {
                string path = Path.Combine(Library.Data, name);
                if (Directory.Exists(path)) Directory.Delete(path, true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        base.ExitThreadCore();
    }
}
