/*
 * Lets the user set alert thresholds, the theme and start at sign-in, and shows a guide to how
 * measuring works plus facts about this installation. Shown copies stored settings into the
 * controls with _loaded false, so setting the theme pill there does not save anything. A theme
 * pick is saved at once, the alert fields only when Save finds both numbers in range, and the
 * sign-in option is written to the registry as soon as the box is clicked. Each save loads the
 * current settings and writes them back whole, so the other sections' values are kept. Update
 * redraws the About table only when LiveData.Now has moved 60 or more past the last redraw.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Signpost.Core;

namespace Signpost.Ui;

public sealed class SettingsPage : PageBase
{
    public override string Title => "Settings";

    /// <summary>
    /// Autostart counts as on exactly when a value named "Signpost" exists under this per-user key.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Indexed by pill value, so the order must match the pills built in the constructor: 0 system,
    /// 1 light, 2 dark.
    /// </summary>
    private static readonly string[] ThemeNames = { "system", "light", "dark" };

    private readonly WrapPanel _themes;
    private readonly CheckBox _troubleOn = Inputs.Check("Tell me when the DNS in use has been failing or very slow for");
    private readonly CheckBox _changeOn = Inputs.Check("Tell me when this PC's DNS settings are changed by something other than Signpost");
    private readonly CheckBox _autostart = Inputs.Check("Start Signpost in the notification area when I sign in");
    private readonly TextBox _slow = new() { Width = 56 };
    private readonly TextBox _minutes = new() { Width = 56 };
    private readonly TextBlock _saved = Kit.T("", 12.5, Kit.Good, wrap: true);
    private readonly Table _about = new(("", 1, false), ("", 3, false));
    /// <summary>
    /// False while Shown fills the controls; PickTheme and Save do nothing until it is true.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// LiveData.Now at the last About redraw; 0 makes the next Update redraw.
    /// </summary>
    private long _aboutAt;

    // One labelled control per line, with the unit (if any) after it
    private static FrameworkElement Line(params object[] parts)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        foreach (var part in parts)
        {
            // Strings become text blocks and FrameworkElements are used as they are, e.g.
            // Line(_troubleOn, _minutes, "minutes"); any other type fails the string cast.
            var e = part as FrameworkElement ?? Kit.T((string)part, 13, null, false);
            e.VerticalAlignment = VerticalAlignment.Center;
            e.Margin = new Thickness(0, 0, 8, 0);
            p.Children.Add(e);
        }
        return p;
    }

    public SettingsPage()
    {
        var save = new Button { Content = "Save", HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 96 };
        save.Click += (_, _) => Save();
        // Written to the registry on click, independently of the Save button.
        _autostart.Click += (_, _) => SetAutostart(_autostart.IsChecked == true);
        _saved.VerticalAlignment = VerticalAlignment.Center;

        _themes = Kit.Pills(new[] { ("Match Windows", 0), ("Light", 1), ("Dark", 2) }, 0, PickTheme);

        var guide = new Table(("", 1, false), ("", 3.2, false));
        guide.SetRows(new[]
        {
            new[] { "Here and now", "A benchmark measures from this PC, over this network, at this moment. The same services can rank differently on another network or at another time of day." },
            new[] { "Direct questions", "Signpost builds each DNS question itself and sends it straight to the server over UDP. Windows' own resolver and its cache play no part, so the times are the servers' and the line's, not the PC's." },
            new[] { "Cached and uncached", "A cached lookup is a popular name the service already holds. An uncached lookup is a made-up name under a large site, which the service has to go and fetch; it shows how well connected the service is." },
            new[] { "Middle and slowest", "Times are given as the middle value (half the lookups were faster) and the slowest 5%, because an average hides the occasional long wait that you actually notice." },
            new[] { "A polite client", $"Each service gets {Bench.QueriesPerService} questions per run, one at a time. The history check sends four every five minutes to the DNS in use. Nothing is ever sent in bulk." },
            new[] { "DNSSEC and made-up answers", "\"Checks DNSSEC\" means the service refused a domain whose signatures are broken on purpose (dnssec-failed.org). \"Made-up answers\" means it returned an address for a name that cannot exist, which is how some providers show adverts in place of an error." },
            new[] { "Nothing else leaves the PC", "Apart from those DNS questions, Signpost contacts only its licence and update server." }
        }, (_, c) => c == 0 ? Kit.Fg : Kit.Dim);

        Content = Kit.Stack(14,
            Kit.Titled("Alerts", Kit.Stack(0,
                Line(_troubleOn, _minutes, "minutes"),
                Line("Count a cached lookup as very slow above", _slow, "milliseconds"),
                Line(_changeOn),
                Kit.T("Each alert is a Windows notification and can be switched off by itself. The first one suggests a service to switch to, taken from your last benchmark.", 12, Kit.Faint, wrap: true))),
            Kit.Row(14, new[] { 0.3, 2 }, save, _saved),
            Kit.Titled("Appearance", _themes),
            Kit.Titled("Start-up", Kit.Stack(8, _autostart, Kit.T("Signpost keeps its history only while it is running, so leave this on to keep the record complete.", 12, Kit.Faint, wrap: true))),
            Kit.Titled("How Signpost measures", guide),
            Kit.Titled("About this installation", _about));
    }

    private void PickTheme(int choice)
    {
        if (!_loaded) return;                    // loading, not the user
        var s = App.Data.LoadSettings();
        // Loading first keeps the alert settings that are already stored.
        s.Theme = ThemeNames[choice];
        App.Data.SaveSettings(s);
        Kit.ApplyTheme(s.Theme);
    }

    public override void Shown()
    {
        _loaded = false;
        var s = App.Data.LoadSettings();
        _troubleOn.IsChecked = s.TroubleOn;
        _changeOn.IsChecked = s.ChangeOn;
        _slow.Text = s.SlowMs.ToString();
        _minutes.Text = s.TroubleMin.ToString();
        // An unknown stored theme gives IndexOf -1, which Math.Max turns into 0, "Match Windows".
        Kit.SelectPill(_themes, Math.Max(0, Array.IndexOf(ThemeNames, s.Theme)));
        // Reflects the registry rather than stored settings.
        _autostart.IsChecked = AutostartOn();
        _saved.Text = "";
        _loaded = true;
        _aboutAt = 0;                           // show the database figures at once
    }

    private void Save()
    {
        if (!_loaded) return;

        // Check every limit before saving any
        var checks = new[] { (Box: _slow, Min: 20, Max: 5000), (Box: _minutes, Min: 1, Max: 120) };
        // Both values are checked before anything is written; e.g. "10" for the slow limit is
        // below 20, so an error is shown and neither value is saved.
        var vals = new int[2];
        for (var i = 0; i < 2; i++)
        {
            // Text such as "abc" or "2.5" fails the parse and gets the same message as an
            // out-of-range number.
            if (!int.TryParse(checks[i].Box.Text.Trim(), out vals[i])
                || vals[i] < checks[i].Min || vals[i] > checks[i].Max)
            {
                _saved.Foreground = Kit.Bad;
                _saved.Text = $"\"{checks[i].Box.Text}\" is not valid. Enter a whole number from {checks[i].Min} to {checks[i].Max}.";
                checks[i].Box.Focus();
                return;
            }
        }

        // Reloaded so a theme saved by PickTheme since Shown is not overwritten.
        var s = App.Data.LoadSettings();
        s.TroubleOn = _troubleOn.IsChecked == true;
        s.ChangeOn = _changeOn.IsChecked == true;
        s.SlowMs = vals[0];
        s.TroubleMin = vals[1];
        App.Data.SaveSettings(s);
        _saved.Foreground = Kit.Good;
        _saved.Text = "Saved.";
    }

    public override void Update(LiveData d)
    {
        // With _aboutAt at 0, the first Update after Shown redraws whenever Now is at least 60.
        if (d.Now - _aboutAt < 60) return;          // the database figures move slowly
        _aboutAt = d.Now;

        // since is formatted only when checks is non-zero.
        var (checks, since, runs) = App.Data.Totals();
        _about.SetRows(new[]
        {
            new[] { "Version", Licensing.Version },
            new[] { "Licence", Licensing.ShortLabel(Licensing.Status) },
            new[] { "History check", Dev.IntervalSec is { } i
                ? $"Every {i} seconds (developer override)"
                : "Every 5 minutes while Signpost is in the notification area, and every minute while something is wrong" },
            new[] { "History kept", checks == 0 ? "None yet"
                : $"{checks:N0} checks since {Fmt.Local(since):d MMM yyyy} and {runs:N0} benchmark runs. Nothing is ever deleted." },
            new[] { "Built-in services",
                $"{Catalog.BuiltIn.Length}, from {Catalog.BuiltIn.Select(s => s.Provider).Distinct().Count()} providers" },
            new[] { "Encrypted DNS for the whole PC", Adapters.EncryptedDnsSupported
                ? "Available on this version of Windows; offered on the Switch page"
                : "Not available on this version of Windows (it needs Windows 11), so it is not offered" },
            new[] { "Data file", Paths.DbFile },
            new[] { "Data size", Fmt.Size(Db.FileSize()) }
        }, (_, c) => c == 0 ? Kit.Dim : Kit.Fg);
    }

    // When Signpost itself opens at sign-in
    public static bool AutostartOn()
    {
        // Opened read-only; a missing key gives null and so reads as off.
        using var k = Registry.CurrentUser.OpenSubKey(RunKey);
        return k?.GetValue("Signpost") != null;
    }

    public static void SetAutostart(bool on)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(RunKey);
            // The path is quoted so spaces in it survive, and --tray is passed on start; deleting
            // with false does not throw when the value is already absent. Any registry error is
            // only logged, so the checkbox can disagree with the registry until the page is next
            // shown.
            if (on) k.SetValue("Signpost", "\"" + Environment.ProcessPath + "\" --tray");
            else k.DeleteValue("Signpost", false);
        }
        catch (Exception ex) { Log.Write("Autostart: " + ex.Message); }
    }

    // First run only: start with Windows, but only when installed by the installer
    public static void AutostartFirstRun()
    {
        try
        {
            // The uninstaller beside the program is taken to mean an installer install; otherwise
            // nothing is set.
            if (!File.Exists(Path.Combine(AppContext.BaseDirectory, "unins000.exe"))) return;
            using var k = Registry.CurrentUser.CreateSubKey(@"Software\Signpost");
            // The AutostartSet marker makes this run once, so turning autostart off later is not
            // undone on the next start; errors here are ignored.
            if (k.GetValue("AutostartSet") != null) return;
            k.SetValue("AutostartSet", 1);
            SetAutostart(true);
        }
        catch { }
    }
}
