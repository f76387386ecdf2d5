/*
 * Licence page: shows the licence state and offers activate, check and deactivate, plus update
 * check and install. Render rebuilds the status area from Licensing.Status on construction, on
 * Shown, and on each Licensing.Changed event. Every button action goes through Busy, which drops
 * clicks while another action runs and shows errors through Say in the note line.
 * Licensing.PendingUpdate carries a found update between CheckUpdate, ShowPendingUpdate and
 * Install.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Mint.Client;
using Signpost.Core;

namespace Signpost.Ui;

public sealed class LicencePage : PageBase
{
    public override string Title => "Licence";

    readonly TextBlock _state = Kit.T("", 24, bold: true);
    readonly TextBlock _message = Kit.T("", 13.5, wrap: true);
    readonly TextBlock _detail = Kit.T("", 12.5, Kit.Dim, wrap: true);
    readonly TextBlock _note = Kit.T("", 12.5, Kit.Dim, wrap: true);
    /// <summary>
    /// Typed keys are upper-cased as entered.
    /// </summary>
    readonly TextBox _key = new()
    {
        Width = 330,
        TextAlignment = TextAlignment.Left,
        CharacterCasing = CharacterCasing.Upper,
        Margin = new Thickness(0, 0, 10, 0),
    };
    readonly Button _activate = Btn("Activate");
    readonly Button _buy = Btn("Buy a licence");
    readonly Button _check = Btn("Check licence now");
    readonly Button _deactivate = Btn("Deactivate this PC");
    readonly Button _manage = Btn("Manage licence online");
    readonly TextBlock _updateText = Kit.T("", 13, wrap: true);
    readonly Button _updateCheck = Btn("Check for updates");
    readonly Button _install = Btn("Download and install");
    /// <summary>
    /// _keyPanel is visible only without a licence and _ownerPanel only with one; Render switches
    /// them.
    /// </summary>
    readonly StackPanel _keyPanel;
    readonly StackPanel _ownerPanel;
    /// <summary>
    /// Set while an action runs; Busy ignores new actions until it clears.
    /// </summary>
    bool _busy;

    static Button Btn(string text) => new() { Content = text, Margin = new Thickness(0, 0, 10, 0) };

    /// <summary>
    /// Lays controls out in a row and vertically centres each one.
    /// </summary>
    static StackPanel Line(params UIElement[] kids)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (UIElement k in kids) { if (k is FrameworkElement f) f.VerticalAlignment = VerticalAlignment.Center; p.Children.Add(k); }
        return p;
    }

    public LicencePage()
    {
        _keyPanel = Kit.Stack(12,
            Kit.T("Enter the licence key from your purchase email to unlock everything on this PC.", 13, Kit.Dim, wrap: true),
            Line(_key, _activate, _buy));
        _ownerPanel = Kit.Stack(0, Line(_check, _deactivate, _manage));

        _activate.Click += async (_, _) => await Activate();
        // Pressing Enter in the key box activates just like the button.
        _key.KeyDown += async (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) await Activate(); };
        _buy.Click += (_, _) => Open(Licensing.StoreUrl);
        _manage.Click += (_, _) => Open(Licensing.ManageUrl);
        _check.Click += async (_, _) => await Check();
        _deactivate.Click += async (_, _) => await Deactivate();
        _updateCheck.Click += async (_, _) => await CheckUpdate();
        _install.Click += async (_, _) => await Install();

        // Colour callback: column 0 normal text, column 3 Good, column 1 Dim, column 2 Watch
        // except row 4, the restore row, which stays Good after the trial.
        var table = new Table([("", 2.2, false), ("Trial (14 days)", 0.9, false), ("After the trial, no licence", 1.2, false), ("Licensed", 0.8, false)]);
        table.SetRows(
        [
            ["The benchmark, its ranking, chart and recommendation", "Yes", "Stopped", "Yes"],
            ["Switching DNS, saved profiles and the lookup box", "Yes", "Stopped", "Yes"],
            ["The five-minute history check, its charts and both alerts", "Yes", "Stopped", "Yes"],
            ["CSV export", "Yes", "Stopped", "Yes"],
            ["Restoring the DNS settings Signpost changed", "Yes", "Yes", "Yes"],
            ["The history and benchmark runs already recorded", "Kept", "Kept, shown again once licensed", "Kept"],
        ], (r, c) => c switch
        {
            0 => Kit.Fg,
            3 => Kit.Good,
            2 => r == 4 ? Kit.Good : Kit.Watch,
            _ => Kit.Dim,
        });

        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(8, _state, _message, _detail)),
            Kit.Card(Kit.Stack(12, _keyPanel, _ownerPanel, _note)),
            Kit.Titled("What a licence includes", Kit.Stack(12,
                table,
                Kit.T("Signpost needs a licence to run once the 14-day trial is over. A licence is a one-time purchase for one PC and covers every version released in the following 12 months; the version you have keeps working after that. Nothing recorded so far is deleted while you decide.", 12, Kit.Faint, wrap: true))),
            Kit.Titled("Updates", Kit.Stack(12, _updateText, Line(_updateCheck, _install))));

        // The install button stays hidden until an update is pending.
        _updateText.Text = "You have version " + Licensing.Version + ".";
        _install.Visibility = Visibility.Collapsed;
        Licensing.Changed += Render;
        Render();
    }

    /// <summary>
    /// Clears the last action's note, re-reads the status and shows any update already found.
    /// </summary>
    public override void Shown()
    {
        _note.Text = "";
        Render();
        ShowPendingUpdate();
    }

    void Render()
    {
        LicenceStatus status = Licensing.Status;
        _state.Text = Licensing.ShortLabel(status);
        // Green when licensed, accent for other states that can still run, Watch when stopped.
        _state.Foreground = status.State == LicenceState.Licensed ? Kit.Good : status.CanRun ? Kit.Accent : Kit.Watch;
        // Trial and ended-trial states get fixed text; any other state shows the status's own
        // message.
        _message.Text = status.State switch
        {
            LicenceState.Trial =>
                "Everything works during the trial. When it ends Signpost stops: no benchmark, no switching, no history checks, no alerts, until a licence key is entered. " +
                "Putting back DNS settings that Signpost changed always stays possible.",
            LicenceState.TrialEnded =>
                "The trial has ended, so Signpost has stopped. Enter a licence key to start it again. The history recorded so far is kept.",
            _ => status.Message,
        };

        var bits = new List<string>();
        // Details appear only when a licence exists; a null OfflineUntil means no offline time
        // limit.
        if (status.Licence is { } licence)
        {
            bits.Add($"Covers versions released until {licence.UpdatesUntil:d MMM yyyy}.");
            bits.Add(licence.OfflineUntil is { } until
                ? $"Works without reaching the licence server until {until.LocalDateTime:d MMM yyyy}; it re-checks by itself when it can."
                : "Works without reaching the licence server indefinitely.");
        }
        // The rejected-file notice can appear with or without a licence.
        if (status.LicenceFileRejected) bits.Add("A licence file on this PC was not genuine and was ignored.");
        _detail.Text = string.Join(" ", bits);
        _detail.Visibility = bits.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        bool licensed = status.Licence != null;
        _keyPanel.Visibility = licensed ? Visibility.Collapsed : Visibility.Visible;
        _ownerPanel.Visibility = licensed ? Visibility.Visible : Visibility.Collapsed;
        // Visibility follows the note's current text so re-rendering keeps a message that Say set.
        _note.Visibility = _note.Text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Problems show in Bad colour, others in Good; empty text hides the note.
    /// </summary>
    void Say(string text, bool problem = false)
    {
        _note.Text = text;
        _note.Foreground = problem ? Kit.Bad : Kit.Good;
        _note.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Shell execution opens the URL with the system's default handler; failures are only logged,
    /// and the returned process handle is disposed.
    /// </summary>
    static void Open(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
        catch (Exception e) { Log.Write("Open link: " + e.Message); }
    }

    /// <summary>
    /// Clicks during a running action are dropped, not queued; exceptions are logged and shown as a
    /// problem, and the flag is reset in finally so later actions run.
    /// </summary>
    async Task Busy(Func<Task> action)
    {
        if (_busy) return;
        _busy = true;
        try { await action(); }
        catch (Exception e) { Log.Write("Licence action: " + e); Say("Something went wrong: " + e.Message, problem: true); }
        finally { _busy = false; }
    }

    /// <summary>
    /// An empty trimmed key is rejected before any server call; the status is applied whether or
    /// not activation succeeded, and the key box clears only on success.
    /// </summary>
    Task Activate() => Busy(async () =>
    {
        string key = _key.Text.Trim();
        if (key == "") { Say("Enter your licence key first.", problem: true); return; }
        Say("");
        ActivationResult result = await Licensing.Client.ActivateAsync(key);
        if (result.Success) _key.Clear();
        Licensing.Set(result.Status);
        Say(result.Success ? "Activated. Thank you." : result.Message, problem: !result.Success);
    });

    /// <summary>
    /// Forces a server check; an outcome other than the three handled leaves the note untouched.
    /// </summary>
    Task Check() => Busy(async () =>
    {
        CheckResult result = await Licensing.Client.RefreshAsync(force: true);
        Licensing.Set(result.Status);
        if (result.Outcome == CheckOutcome.Checked) Say("Confirmed with the licence server just now.");
        else if (result.Outcome == CheckOutcome.Unreachable) Say("The licence server could not be reached, so nothing changed.", problem: true);
        else if (result.Outcome == CheckOutcome.Rejected) Say(result.Status.Message, problem: true);
    });

    /// <summary>
    /// Asks for confirmation first; after the call the local licence is reloaded and pushed through
    /// Set, so the page re-renders even when the server was unreachable.
    /// </summary>
    Task Deactivate() => Busy(async () =>
    {
        if (MessageBox.Show(Window.GetWindow(this), "Deactivate this PC so the licence can be used on another one?",
                "Signpost", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
        bool done = await Licensing.Client.DeactivateAsync();
        Licensing.Reload();
        Licensing.Set(Licensing.Status);
        Say(done
            ? "This PC is deactivated. The licence can now be used on another PC."
            : "The licence server could not be reached, so this PC is still activated.", problem: !done);
    });

    /// <summary>
    /// Size is divided by 1048576 to give megabytes, e.g. 5242880 bytes shows "5.0 MB"; TrimEnd
    /// drops the trailing newline when Notes is empty.
    /// </summary>
    void ShowPendingUpdate()
    {
        UpdateInfo? update = Licensing.PendingUpdate;
        if (update == null) return;
        _updateText.Text = $"Version {update.Version} is available ({update.Size / 1048576.0:0.0} MB). You have {Licensing.Version}.\n{update.Notes}".TrimEnd();
        _install.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Clears any pending update first, so a failed check leaves no stale install button;
    /// not-entitled results name the renewal address, and errors other than the two caught reach
    /// Busy's handler.
    /// </summary>
    Task CheckUpdate() => Busy(async () =>
    {
        _install.Visibility = Visibility.Collapsed;
        Licensing.PendingUpdate = null;
        try
        {
            UpdateCheck result = await Licensing.Client.CheckForUpdateAsync();
            Licensing.PendingUpdate = result.Update;
            if (result.Update != null) ShowPendingUpdate();
            else if (!result.Entitled) _updateText.Text = $"Version {result.LatestVersion} is out, but your licence's update period has ended. Renew at {result.RenewUrl} to get it. Version {Licensing.Version} keeps working.";
            else _updateText.Text = "You have the latest version (" + Licensing.Version + ").";
        }
        catch (UpdateVerificationException e) { _updateText.Text = e.Message; }
        catch (MintUnreachableException) { _updateText.Text = "The update server could not be reached."; }
    });

    /// <summary>
    /// Does nothing without a pending update; progress from 0 to 1 is shown as a percentage, and
    /// after starting the installer with silent arguments the app quits through App.QuitForUpdate
    /// rather than through the installer launch.
    /// </summary>
    Task Install() => Busy(async () =>
    {
        UpdateInfo? update = Licensing.PendingUpdate;
        if (update == null) return;
        try
        {
            var progress = new Progress<double>(p => _updateText.Text = $"Downloading version {update.Version}… {p * 100:0}%");
            string path = await Licensing.Client.DownloadUpdateAsync(update, progress);
            _updateText.Text = "Verified. Installing…";
            Licensing.Client.LaunchInstaller(
                path, update,
                silentArguments: "/SILENT /SUPPRESSMSGBOXES /NORESTART",
                closeCurrentApp: false);
            App.QuitForUpdate();
        }
        catch (UpdateVerificationException e) { _updateText.Text = e.Message; }
        catch (MintUnreachableException) { _updateText.Text = "The update could not be downloaded. Nothing was installed."; }
        catch (Win32Exception) { _updateText.Text = "The installer could not be started. Nothing was installed."; }
    });
}
