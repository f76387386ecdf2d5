/*
 * Runs a WPF app that lives in the notification area and keeps a single instance per data
 * directory. A named mutex decides which process is first. Later launches signal the first one
 * through a named event and exit, so it shows its window. The first instance starts a background
 * recorder thread and a 3-second timer whose Poll reads state off the UI thread, then hands the
 * resulting LiveData to the main window and redraws the tray icon and tooltip. Menu actions,
 * network changes, resume and balloon clicks wake the recorder or move the window to a page. Quit
 * tears these down in order.
 */
using System.Runtime.InteropServices;
using Mint.Client;
using Signpost.Core;
using Signpost.Ui;
using System.Diagnostics;
using Microsoft.Win32;
using System.Runtime.CompilerServices;

namespace Signpost;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Ticks on the UI thread every 3 seconds, and each tick calls Poll.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(3) };
    readonly Recorder _recorder = new();
    /// <summary>
    /// Held for the life of the process; the constructor asks for ownership, and its out flag says
    /// whether this process created the mutex.
    /// </summary>
    System.Threading.Mutex? _single;
    MainWindow? _window;
    System.Windows.Forms.NotifyIcon? _tray;
    System.Threading.CancellationTokenSource? _recorderStop;
    System.Threading.Thread? _recorderThread;
    string? _themeOverride;
    /// <summary>
    /// Page that a balloon click opens; it is set just before each balloon is shown, so the click
    /// follows the most recent balloon.
    /// </summary>
    string _balloonPage = "Overview";
    /// <summary>
    /// _polling is true while a Poll is in flight; _again records a request made during that time,
    /// so exactly one more Poll runs afterwards.
    /// </summary>
    bool _polling, _again;
    LiveData? _last;
    /// <summary>
    /// Text and status of the icon last drawn; the icon is redrawn only when this changes.
    /// </summary>
    string _trayKey = "";
    /// <summary>
    /// Licence-stopped state seen by the previous UpdateTray, used to act only on transitions.
    /// </summary>
    bool _wasStopped;
    /// <summary>
    /// HICON created by Bitmap.GetHicon for the current drawn icon; it is freed when a newer drawn
    /// icon replaces it.
    /// </summary>
    IntPtr _trayHandle;

    /// <summary>
    /// Frees an HICON from GetHicon, which Icon.FromHandle does not take ownership of.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "DestroyIcon")]
    private static extern bool DestroyIcon(IntPtr handle);

    public static Db Data { get; private set; } = null!;

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);
        // Closing the window does not end the app; only the explicit Shutdown calls in Quit,
        // Screenshots and the second-instance path do.
        ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;

        // UI-thread exceptions are logged and marked handled so the tray app keeps running.
        DispatcherUnhandledException += (_, ex) =>
        {
            Log.Write("UI: " + ex.Exception);
            ex.Handled = true;
        };

        // The Local\ prefix scopes the name to the current session. When a data directory is set,
        // the first 10 hex characters of the SHA-1 of its lower-cased path are appended. Instances
        // with different directories therefore run side by side, while paths differing only in
        // case share one name.
        string name = @"Local\Signpost.App";
        string dataDir = Environment.GetEnvironmentVariable("SIGNPOST_DATA_DIR") ?? "";
        if (dataDir.Length > 0)
            name += "." + Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(
                System.Text.Encoding.UTF8.GetBytes(dataDir.ToLowerInvariant()))).Substring(0, 10);

        _single = new System.Threading.Mutex(true, name, out bool first);
        // Auto-reset, so each Set releases the first instance's waiting thread once.
        var show = new System.Threading.EventWaitHandle(false,
            System.Threading.EventResetMode.AutoReset, name + ".Show");
        var shotArg = Array.IndexOf(e.Args, "--shot");

        // A later launch without --shot only asks the first instance to show itself. With --shot
        // it carries on and takes screenshots even if another instance is running.
        if (!first && shotArg < 0)
        {
            show.Set();
            Shutdown();
            return;
        }

        if (first)
        {
            // Background thread, so it never keeps the process alive; each signal queues
            // ShowWindow onto the UI thread.
            new System.Threading.Thread(() =>
            {
                while (show.WaitOne()) Dispatcher.BeginInvoke(new Action(ShowWindow));
            })
            { IsBackground = true }.Start();
        }

        Data = new Db();
        Licensing.Reload();

        int ti = Array.IndexOf(e.Args, "--theme");
        // The value after --theme overrides the saved theme; it is ignored if --theme is the last
        // argument.
        if (ti >= 0 && ti + 1 < e.Args.Length) _themeOverride = e.Args[ti + 1];
        ApplyTheme();
        // Queued through the Dispatcher so the theme is re-applied on the UI thread.
        SystemEvents.UserPreferenceChanged += (_, _) => Dispatcher.BeginInvoke(new Action(ApplyTheme));

        _window = new MainWindow();
        Kit.CheckNow = _recorder.Wake;

        // Screenshot mode returns before the recorder, tray and timer exist; Screenshots ends the
        // process itself.
        if (shotArg >= 0 && shotArg + 1 < e.Args.Length)
        {
            Screenshots(e.Args[shotArg + 1]);
            return;
        }

        StartRecorder();

        // Network changes and resume from sleep wake the recorder so it checks at once instead of
        // waiting.
        System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged +=
            (_, _) => _recorder.Wake();
        SystemEvents.PowerModeChanged += (_, p) =>
        {
            if (p.Mode == PowerModes.Resume) _recorder.Wake();
        };

        SetupTray();
        SettingsPage.AutostartFirstRun();

        _timer.Tick += (_, _) => Poll();
        _timer.Start();
        // First poll runs immediately rather than 3 seconds later.
        Poll();

        if (!e.Args.Contains("--tray")) ShowWindow();

        // Not awaited; LicenceBackground catches its own exceptions.
        _ = LicenceBackground();
    }

    /// <summary>
    /// A --theme argument wins over the saved setting.
    /// </summary>
    void ApplyTheme() => Kit.ApplyTheme(_themeOverride ?? Data.LoadSettings().Theme);

    /// Refresh the cached licence, then, 20 seconds in, check once whether there is an update.
    async Task LicenceBackground()
    {
        try
        {
            // An unreachable licence server is ignored silently; any other failure is logged, and
            // either one skips the update check.
            Licensing.Set((await Licensing.Client.RefreshAsync()).Status);
            await Task.Delay(TimeSpan.FromSeconds(20));

            var check = await Licensing.Client.CheckForUpdateAsync();
            // A pending update is stored and announced, and clicking the balloon opens the Licence
            // page.
            if (check.Update is { } pending)
            {
                Licensing.PendingUpdate = pending;
                _balloonPage = "Licence";
                _tray?.ShowBalloonTip(10000, "Signpost " + pending.Version + " is available",
                    "Open Signpost and go to Licence to install it.", System.Windows.Forms.ToolTipIcon.Info);
            }
        }
        catch (MintUnreachableException) { }
        catch (Exception e) { Log.Write("Licence check: " + e.Message); }
    }

    /// <summary>
    /// Both helpers assume Application.Current is this App.
    /// </summary>
    public static void QuitForUpdate() => ((App)System.Windows.Application.Current).Quit();

    public static void Refresh() => ((App)System.Windows.Application.Current).Poll();

    void ShowWindow()
    {
        // Restores a minimized window before Activate so it comes to the front visibly.
        _window!.Show();
        if (_window.WindowState == System.Windows.WindowState.Minimized)
            _window.WindowState = System.Windows.WindowState.Normal;
        _window.Activate();
    }

    void SetupTray()
    {
        var menu = new System.Windows.Forms.ContextMenuStrip();
        // Rebuilt on every opening so licence state, profiles and saved originals are current.
        menu.Opening += (_, _) => BuildMenu(menu);
        BuildMenu(menu);

        _tray = new System.Windows.Forms.NotifyIcon
        {
            Text = "Signpost",
            Visible = true,
            ContextMenuStrip = menu
        };
        try
        {
            _tray.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!)!;
        }
        catch { _tray.Icon = System.Drawing.SystemIcons.Application; }

        _tray.MouseClick += (_, e) => { if (e.Button == System.Windows.Forms.MouseButtons.Left) ShowWindow(); };
        _tray.BalloonTipClicked += (_, _) => { ShowWindow(); _window!.Go(_balloonPage); };
    }

    void BuildMenu(System.Windows.Forms.ContextMenuStrip menu)
    {
        menu.Items.Clear();
        menu.Items.Add("Open Signpost", null, (_, _) => ShowWindow());

        bool anyOriginal = false;
        // A database failure leaves anyOriginal false, which hides the restore item.
        try { anyOriginal = Data.Originals().Count > 0; } catch { }

        // Benchmark, profile switching and DNS flushing appear only with a full licence.
        if (Licensing.Full)
        {
            menu.Items.Add("Run a benchmark", null, (_, _) =>
            {
                ShowWindow(); _window!.Go("Benchmark"); BenchmarkPage.StartRequested?.Invoke();
            });
            var switchMenu = new System.Windows.Forms.ToolStripMenuItem("Switch to profile");
            try
            {
                // Each item captures its own p, labelled as name followed by service name in
                // brackets.
                foreach (var p in Data.Profiles())
                    switchMenu.DropDownItems.Add(p.Name + "  (" + p.ServiceName + ")", null,
                        async (_, _) => await SwitchProfile(p));
            }
            catch { }
            // Shows a disabled hint when there are no profiles or they could not be read.
            if (switchMenu.DropDownItems.Count == 0)
            {
                var none = new System.Windows.Forms.ToolStripMenuItem("No profiles yet: save one on the Switch page");
                none.Enabled = false;
                switchMenu.DropDownItems.Add(none);
            }
            menu.Items.Add(switchMenu);
            menu.Items.Add("Flush DNS cache", null, (_, _) =>
            {
                bool ok = Adapters.Flush();
                _tray?.ShowBalloonTip(5000, "Signpost",
                    ok ? "The DNS cache was emptied." : "The DNS cache could not be emptied.",
                    ok ? System.Windows.Forms.ToolTipIcon.Info : System.Windows.Forms.ToolTipIcon.Warning);
            });
        }
        if (anyOriginal) menu.Items.Add("Restore original DNS settings", null,
            async (_, _) => await RestoreOriginals());
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => Quit());
    }

    async Task SwitchProfile(Profile p)
    {
        var all = Adapters.List();
        // A profile with no adapters applies to every currently active adapter; otherwise only to
        // its listed adapters that still exist.
        var chosen = p.Adapters.Count == 0
            ? all.Where(a => a.Active).ToList()
            : all.Where(a => p.Adapters.Contains(a.Id)).ToList();
        if (chosen.Count == 0)
        {
            _tray?.ShowBalloonTip(8000, "Profile not applied",
                "The adapter that \"" + p.Name + "\" is for is not connected.", System.Windows.Forms.ToolTipIcon.Warning);
            return;
        }
        // Copies the profile's addresses; DoH entries are kept only if the profile is encrypted
        // and the system supports encrypted DNS, otherwise an empty list is sent.
        var cfg = new DnsConfig { V4 = p.Config.V4, V6 = p.Config.V6, Doh = p.Encrypted && Adapters.EncryptedDnsSupported ? p.Config.Doh : new List<DohEntry>() };
        var r = await Switcher.Apply(Data, chosen, cfg, "Profile " + p.Name);
        _balloonPage = "Switch";
        // Title is "Switched to …" on success, "Switch rolled back" if Apply undid its changes,
        // else "Not switched".
        _tray?.ShowBalloonTip(10000, r.Ok ? "Switched to " + p.Name : (r.RolledBack ? "Switch rolled back" : "Not switched"),
            r.Message, r.Ok ? System.Windows.Forms.ToolTipIcon.Info : System.Windows.Forms.ToolTipIcon.Warning);
        // Wakes the recorder and polls so the new settings show at once.
        _recorder.Wake();
        Poll();
    }

    async Task RestoreOriginals()
    {
        var r = await Switcher.Restore(Data);
        _balloonPage = "Switch";
        _tray?.ShowBalloonTip(10000, r.Ok ? "Original DNS settings restored" : "Not restored",
            r.Message, r.Ok ? System.Windows.Forms.ToolTipIcon.Info : System.Windows.Forms.ToolTipIcon.Warning);
        _recorder.Wake();
        Poll();
    }

    void Quit()
    {
        // The timer stops first so no new Poll starts during teardown. The tray is hidden before
        // Dispose, and Quitting is set before Close and Shutdown.
        _timer.Stop();
        StopRecorder();
        if (_tray != null) { _tray.Visible = false; _tray.Dispose(); }
        _window!.Quitting = true;
        _window.Close();
        Shutdown();
    }

    /// <summary>Reads everything the window needs. Safe to call from a background thread.</summary>
    static LiveData Read()
    {
        long now = Fmt.Now;
        var snap = Data.GetState<Snapshot>("live");
        var cfg = Data.LoadSettings();
        var adapters = Adapters.List();
        // Running means the snapshot came from this process and is fresh. With IntervalSec 60, now
        // − Ts must be under 60 × 2 + 120 = 240.
        bool running = snap != null && snap.Pid == Environment.ProcessId
                       && now - snap.Ts < cfg.IntervalSec * 2L + 120;
        return new LiveData
        {
            Now = now,
            Snap = snap,
            Cfg = cfg,
            Running = running,
            Adapters = adapters,
            Services = Catalog.All(Data, adapters.FirstOrDefault(a => a.Active)),
            Originals = Data.Originals(),
            Profiles = Data.Profiles(),
            Trouble = Data.OpenIncident()
        };
    }

    async void Poll()
    {
        // Poll is async void on the UI thread. A call arriving while one awaits is folded into
        // _again, so several overlapping calls produce only one follow-up.
        if (_polling) { _again = true; return; }
        _polling = true;
        try
        {
            // Reading and taking alerts run on the thread pool; the code after the await runs back
            // on the UI thread.
            var (d, alerts) = await Task.Run(() => (Read(), Data.TakeUnshownAlerts()));
            _last = d;
            _window!.OnData(d);
            UpdateTray(d);
            // Alerts are shown only with a full licence and when under 3600 old, and at most the
            // last three; the rest are not shown.
            foreach (var a in alerts.Where(a => Licensing.Full && d.Now - a.Ts < 3600).TakeLast(3))
            {
                // An empty page falls back to Overview.
                _balloonPage = a.Page == "" ? "Overview" : a.Page;
                _tray?.ShowBalloonTip(15000, a.Title, a.Message,
                    a.Key == "trouble" ? System.Windows.Forms.ToolTipIcon.Warning : System.Windows.Forms.ToolTipIcon.Info);
                Log.Write("Notification shown: " + a.Title + " - " + a.Message);
            }
        }
        catch (Exception e) { Log.Write("Poll: " + e.Message); }
        finally
        {
            _polling = false;
            if (_again) { _again = false; Poll(); }
        }
    }

    void UpdateTray(LiveData d)
    {
        if (_tray == null) return;
        var snap = d.Snap;
        bool stopped = !Licensing.Full;

        // The stopped balloon appears once on the change to stopped; the change back wakes the
        // recorder.
        if (stopped && !_wasStopped)
        {
            _balloonPage = "Licence";
            _tray.ShowBalloonTip(10000, "Signpost has stopped",
                "The free trial has ended. Enter a licence key to start it again.",
                System.Windows.Forms.ToolTipIcon.Warning);
        }
        if (!stopped && _wasStopped) _recorder.Wake();
        _wasStopped = stopped;

        // Healthy means licensed, running, at least one completed check and one of four known
        // statuses.
        bool healthy = !stopped && d.Running && snap is { LastCheck: > 0, Status: "ok" or "slow" or "fail" or "offline" };
        string tip = stopped ? "Signpost  ·  stopped, the trial has ended"
            : !d.Running || snap == null ? "Signpost  ·  starting"
            : snap.Status == "none" ? "Signpost  ·  no network"
            : !healthy ? "Signpost  ·  " + snap.Service
            : snap.Status == "offline" ? "Signpost  ·  " + snap.Service + "  ·  connection down"
            : snap.Status == "fail" ? "Signpost  ·  " + snap.Service + "  ·  not answering"
            : "Signpost  ·  " + snap.Service + "  ·  " + Fmt.Ms(snap.LastMs);
        // Cut to 120 characters to stay within NotifyIcon's tooltip length limit.
        _tray.Text = tip.Length > 120 ? tip[..120] : tip;

        // The badge is "!" for fail or offline, blank for NaN latency, "1s+" from 999 ms,
        // otherwise rounded ms with a floor of 1. For example, 0.3 gives "1" and 42.6 gives "43".
        string text = !healthy ? "" : snap!.Status is "fail" or "offline" ? "!"
            : double.IsNaN(snap.LastMs) ? ""
            : snap.LastMs >= 999 ? "1s+" : Math.Max(1, Math.Round(snap.LastMs)).ToString("0");
        // For example, "43/ok"; a blank badge gives "idle", and an unchanged key skips the redraw.
        string key = (text == "" ? "idle" : text + "/" + snap!.Status);
        if (key == _trayKey) return;
        _trayKey = key;

        try
        {
            // Idle shows the exe's own icon rather than a badge.
            if (key == "idle") { _tray.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!); return; }
            bool bad = snap!.Status is "fail" or "offline";
            bool slow = snap.Status == "slow";
            using var bmp = new System.Drawing.Bitmap(32, 32, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                g.Clear(System.Drawing.Color.Transparent);
                using var path = new System.Drawing.Drawing2D.GraphicsPath();
                // Four 14-pixel arcs at the corners of the 32×32 bitmap make a rounded square.
                path.AddArc(0, 0, 14, 14, 180, 90); path.AddArc(17, 0, 14, 14, 270, 90);
                path.AddArc(17, 17, 14, 14, 0, 90); path.AddArc(0, 17, 14, 14, 90, 90);
                path.CloseFigure();
                // Red for fail or offline, amber for slow, dark otherwise.
                using var bg = new System.Drawing.SolidBrush(bad ? System.Drawing.Color.FromArgb(214, 64, 64)
                    : slow ? System.Drawing.Color.FromArgb(240, 180, 41) : System.Drawing.Color.FromArgb(20, 30, 14));
                g.FillPath(bg, path);
                // Font shrinks as text grows: 21 px for one character, 17 for two, 13 for three or
                // more, such as "1s+".
                using var font = new System.Drawing.Font("Segoe UI", text.Length > 2 ? 13 : text.Length > 1 ? 17 : 21, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
                using var fg = new System.Drawing.SolidBrush(bad ? System.Drawing.Color.White : slow ? System.Drawing.Color.FromArgb(20, 16, 0) : System.Drawing.Color.FromArgb(180, 220, 90));
                var sf = new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Center, LineAlignment = System.Drawing.StringAlignment.Center };
                g.DrawString(text, font, fg, new System.Drawing.RectangleF(0, 1, 32, 31), sf);
            }
            var hIcon = bmp.GetHicon();
            _tray.Icon = System.Drawing.Icon.FromHandle(hIcon);
            // The old handle is destroyed only after the new icon is assigned, so the tray never
            // holds a freed handle.
            if (_trayHandle != IntPtr.Zero) DestroyIcon(_trayHandle);
            _trayHandle = hIcon;
        }
        catch (Exception e) { Log.Write("Tray icon: " + e.Message); }
    }

    void StartRecorder()
    {
        _recorderStop = new System.Threading.CancellationTokenSource();
        var token = _recorderStop.Token;
        // The token lets StopRecorder ask Run to end.
        _recorderThread = new System.Threading.Thread(() => _recorder.Run(token))
        { IsBackground = true, Name = "Signpost history check" };
        _recorderThread.Start();
    }

    void StopRecorder()
    {
        _recorderStop?.Cancel();
        // Waits at most 3 seconds; as a background thread it cannot block exit anyway.
        _recorderThread?.Join(3000);
    }

    async void Screenshots(string folder)
    {
        try
        {
            System.IO.Directory.CreateDirectory(folder);
            _window!.Show();
            await Task.Delay(1500);
            // Unlicensed runs capture only TrialEnded.png; licensed runs capture one PNG per page
            // key, with delays letting layout settle.
            if (!Licensing.Full)
            {
                _window.OnData(Shot());
                await Task.Delay(700);
                Capture(System.IO.Path.Combine(folder, "TrialEnded.png"));
            }
            else foreach (var key in _window.PageKeys.ToList())
            {
                _window.Go(key);
                _window.OnData(Shot());
                await Task.Delay(900);
                Capture(System.IO.Path.Combine(folder, key + ".png"));
            }
        }
        catch (Exception e) { Log.Write("Screenshots: " + e); }
        // Reached after success or a logged failure, so screenshot mode always exits.
        _window!.Quitting = true;
        Shutdown();
    }

    void Capture(string file)
    {
        var visual = (System.Windows.FrameworkElement)_window!.Content!;
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(visual);
        // Pixel size is layout size times DPI scale; for example, 800 wide at scale 1.5 gives 1200
        // pixels.
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
            (int)(visual.ActualWidth * dpi.DpiScaleX), (int)(visual.ActualHeight * dpi.DpiScaleY),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(visual);
        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        using var fs = System.IO.File.Create(file);
        enc.Save(fs);
    }

    internal static LiveData Shot()
    {
        var d = Read();
        // Marks the data as running and sets Now 20 past the later of Ts and LastCheck, so a
        // captured snapshot looks fresh whatever its age.
        if (d.Snap is { LastCheck: > 0 } fresh) { d.Running = true; d.Now = Math.Max(fresh.Ts, fresh.LastCheck) + 20; }
        return d;
    }
}
