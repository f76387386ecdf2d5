/*
 * A WPF page that lets the user tick network adapters and pick a DNS service or automatic
 * settings, then apply them, save the choice as a named profile, reapply or delete profiles, and
 * restore recorded original adapter settings. Update receives each LiveData snapshot and keeps it
 * in _last. It rebuilds the adapter, service, profile and originals lists only when a text
 * signature of the snapshot and the current selection changes. Clicks on adapters and services
 * change _picked or _selected and then rerun Describe or Update, which set the summary text and
 * decide whether Apply is enabled. Apply, ApplyProfile and Restore all go through Run, which sets
 * _busy so Update skips rebuilding until the job ends, then clears the signature and refreshes the
 * app.
 */
using Signpost.Core;
using System.Windows;
using System.Windows.Controls;

namespace Signpost.Ui;

/// <summary>Pick a service and say which adapters it should be put onto.</summary>
public sealed class SwitchPage : PageBase
{
    public override string Title => "Switch";

    /// <summary>
    /// A service key that can be set before the page is shown; Shown copies it into _selected once
    /// and clears it, so it affects only the next showing.
    /// </summary>
    public static string Preselect = "";

    /// <summary>
    /// Key of the "Automatic" entry, which is added ahead of the real services; Wanted turns it
    /// into an empty DnsConfig instead of looking it up.
    /// </summary>
    private const string Auto = "auto";

    private readonly StackPanel _adapterList = new(), _serviceList = new();
    /// <summary>
    /// Tick state per adapter Id, kept across rebuilds so the user's choices survive refreshes; an
    /// adapter seen for the first time starts ticked only if it is active.
    /// </summary>
    private readonly Dictionary<string, bool> _picked = new();
    private readonly Button _apply = new Button { Content = "Apply", MinWidth = 150 },
                            _restoreAll = new Button { Content = "Restore original", HorizontalAlignment = HorizontalAlignment.Left },
                            _save = Kit.Ghost("Save as profile");
    private readonly TextBlock _note = Kit.T("", 12.5, Kit.Dim, italic: true), _chosen = Kit.T("", 13, bold: true, italic: true), _chosenDetail = Kit.T("", 12.5, Kit.Dim, italic: true),
                               _restoreNote = Kit.T("", 12.5, Kit.Dim, italic: true), _profileNote = Kit.T("", 12.5, Kit.Dim, italic: true), _flushNote = Kit.T("", 12.5, Kit.Good);
    private readonly CheckBox _encrypt = Inputs.Check("Encrypt lookups to this service (DNS-over-HTTPS, for the whole PC)");

    private readonly TextBox _profileName = Inputs.Box(200, "A name for the profile, such as Home, Fast or Family filter");
    private readonly Cells _profiles = new(("Profile", 1.2, false), ("Service", 1.6, false), ("Adapters", 1.4, false), ("", 0.0, true)),
                           _originals = new(("Adapter", 1.2, false), ("Original setting", 2.4, false), ("Recorded", 1.0, false));

    /// <summary>
    /// _signature holds the last rendered snapshot text; setting it to "" forces the next Update to
    /// rebuild.
    /// </summary>
    private string _selected = ""; private string _signature = "";
    /// <summary>
    /// _busy is true while a Run job is awaited; _last is the newest snapshot, reused when a click
    /// needs a rebuild without new data.
    /// </summary>
    private bool _busy; private LiveData? _last;

    public SwitchPage()
    {
        _apply.Click += async (_, _) => await Apply();
        _restoreAll.Click += async (_, _) => await Restore();
        _save.Click += (_, _) => SaveProfile();
        // Starts collapsed because Describe decides its visibility; clicking only refreshes the
        // summary, and Wanted reads the tick at apply time.
        _encrypt.Visibility = Visibility.Collapsed;
        _encrypt.Click += (_, _) => Describe();

        var flush = Kit.Ghost("Flush DNS cache");
        flush.Click += (_, _) =>
        {
            var done = Adapters.Flush();
            _flushNote.Foreground = done ? Kit.Good : Kit.Bad;
            _flushNote.Text = done ? "The DNS cache was emptied." : "The DNS cache could not be emptied.";
        };

        Content = Kit.Stack(14,
            Kit.Titled("1. Which adapters", Kit.Stack(6,
                _adapterList,
                Kit.T("The adapter this PC reaches the internet through is ticked for you. VPN and virtual adapters look after their own DNS and are best left alone.", 12, Kit.Faint, italic: true))),
            Kit.Titled("2. Which service", _serviceList),
            Kit.Card(Kit.Stack(10,
                Kit.Caption("3. Apply"),
                _chosen,
                _chosenDetail,
                _encrypt,
                Kit.SideBySide(12, _apply, _note),
                Kit.T("Changing DNS settings needs an administrator, so Windows will ask for permission at that moment. " +
                      "Signpost then sets IPv4 and IPv6 on the chosen adapters, empties the DNS cache and resolves a test name. " +
                      "If names stop resolving, it puts the previous settings back by itself and says so.", 12, Kit.Faint, italic: true),
                Kit.SideBySide(10, _profileName, _save, _profileNote)), 16),
            Kit.Titled("Profiles", Kit.Stack(8, _profiles,
                Kit.T("Profiles are also in the menu of Signpost's icon in the notification area.", 12, Kit.Faint, italic: true))),
            Kit.Card(Kit.Stack(10,
                Kit.Caption("Original settings"),
                _originals,
                _restoreAll,
                _restoreNote,
                Kit.T("Before Signpost changes an adapter for the first time it records that adapter's settings exactly: automatic from the router, or the specific addresses. \"Restore original\" puts them back.", 12, Kit.Faint, italic: true)), 16),
            Kit.Card(Kit.SideBySide(12, flush, _flushNote), 16));
    }

    public override void Shown()
    {
        // Clears results from earlier visits and the signature, so the lists are rebuilt even if
        // the data has not changed.
        _note.Text = _restoreNote.Text = _profileNote.Text = _flushNote.Text = "";
        _signature = "";
        if (Preselect != "") { _selected = Preselect; Preselect = ""; }
        // Redraws from the cached snapshot because new LiveData may not arrive straight away.
        if (_last != null) Update(_last);
    }

    public override void Update(LiveData d)
    {
        // Stored even while busy, so the snapshot is current when the job finishes.
        _last = d;
        // Lists stay frozen during a job; Run clears _signature afterwards so the next Update
        // rebuilds.
        if (_busy) return;
        // Joins the shown fields of every section plus _selected, with "#" between sections;
        // choosing another service changes only the _selected part, which is enough to force a
        // full rebuild, while an identical snapshot returns early.
        var signature = string.Join("|", d.Adapters.Select(a => a.Id + a.Config.Text + string.Join(",", a.Effective) + a.Active))
                      + "#" + string.Join("|", d.Services.Select(s => s.Key + s.Name + s.InUse + s.Addresses))
                      + "#" + _selected + "#" + string.Join("|", d.Profiles.Select(p => p.Id + p.Name))
                      + "#" + string.Join("|", d.Originals.Select(o => o.AdapterId + o.Config.Text));
        if (signature == _signature) return;
        _signature = signature;

        _adapterList.Children.Clear();
        foreach (var adapter in d.Adapters)
        {
            // Only the first sighting sets the default, so a later change of active adapter never
            // overrides the user's tick.
            if (!_picked.ContainsKey(adapter.Id)) _picked[adapter.Id] = adapter.Active;
            var box = Inputs.Check("", _picked[adapter.Id]);
            box.Margin = new Thickness(0, 0, 10, 0);
            // Updates the tick map and summary without rebuilding the list.
            box.Click += (_, _) => { _picked[adapter.Id] = box.IsChecked == true; Describe(); };

            var named = Kit.Named(Kit.T(adapter.Name ?? "", 13, bold: true),
                adapter.Active ? new[] { Kit.Tag("Active", Kit.Good) } : adapter.Virtual ? new[] { Kit.Tag("VPN / virtual", Kit.Grey) } : []);
            var text = Kit.Stack(2, named,
                Kit.T(adapter.Description ?? "", 12, Kit.Faint),
                Kit.T("Set to " + adapter.Config.Text + (adapter.Effective.Count > 0 ? $"   ·   using {string.Join(", ", adapter.Effective)}" : ""), 12.5, Kit.Dim, italic: true));
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            DockPanel.SetDock(box, Dock.Left);
            row.Children.Add(box);
            row.Children.Add(text);
            _adapterList.Children.Add(row);
        }
        if (d.Adapters.Count == 0) _adapterList.Children.Add(Kit.T("No connected adapter.", 12.5, Kit.Faint));

        _serviceList.Children.Clear();
        // Automatic is always first and sits outside the groups below.
        AddService(Auto, "Automatic", "Whatever the router or internet provider hands out. This is how Windows is set up to begin with.", []);
        // A service with key "current" goes to "In use now" even if it filters; groups are ordered
        // In use now, Standard, filtering, then "Added by you" through the default 3, and services
        // keep their snapshot order within each group.
        foreach (var group in d.Services
                     .GroupBy(s => s.Key == "current" ? "In use now" : Cat.Filters(s.Category) ? "Services that filter" : s.Category == "custom" ? "Added by you" : "Standard services")
                     .OrderBy(g => g.Key switch { "In use now" => 0, "Standard services" => 1, "Services that filter" => 2, _ => 3 }))
        {
            var header = Kit.Caption(group.Key);
            header.Margin = new Thickness(8, 12, 0, 4);
            _serviceList.Children.Add(header);
            foreach (var s in group)
            {
                var tags = new List<UIElement>();
                if (s.InUse) tags.Add(Kit.Tag("Current", Kit.Accent));
                if (Cat.Filters(s.Category)) tags.Add(Kit.Tag(Cat.Name(s.Category), Kit.Grey));
                AddService(s.Key, s.Name, string.Join(", ", s.V4) + (s.V6.Count > 0 ? "   ·   " + string.Join(", ", s.V6) : ""), tags);
            }
        }

        _profiles.Reset();
        foreach (var p in d.Profiles)
        {
            var apply = Kit.Ghost("Switch"); apply.Click += async (_, _) => await ApplyProfile(p);
            // Deletes at once and refreshes; the list changes when the new snapshot reaches
            // Update.
            var delete = Kit.Ghost("Delete"); delete.Click += (_, _) => { App.Data.DeleteProfile(p.Id); App.Refresh(); };
            // An empty adapter list in a profile means the adapter active at apply time; stored
            // Ids absent from the snapshot are shown as not connected.
            var targets = p.Adapters.Count == 0 ? "The active adapter" : string.Join(", ", p.Adapters.Select(id => d.Adapters.FirstOrDefault(a => a.Id == id)?.Name ?? "an adapter not connected now"));
            _profiles.Add(Kit.T(p.Name, 12.5, bold: true), Kit.T(p.ServiceName + (p.Encrypted ? " (encrypted)" : ""), 12.5, Kit.Dim), Kit.T(targets, 12.5, Kit.Dim), Kit.SideBySide(8, apply, delete));
        }
        if (d.Profiles.Count == 0) _profiles.Empty("No profiles yet. Choose adapters and a service above, type a name beside \"Save as profile\" and press it.");

        _originals.Reset();
        foreach (var o in d.Originals)
            _originals.Add(Kit.T(o.Name, 12.5), Kit.T(o.Config.Text, 12.5, Kit.Dim, italic: true), Kit.T(Fmt.Full(o.Ts), 12.5, Kit.Dim));
        if (d.Originals.Count == 0) _originals.Empty("Signpost has not changed any adapter on this PC, so there is nothing to put back.");
        _restoreAll.IsEnabled = d.Originals.Count > 0; _restoreAll.Opacity = d.Originals.Count > 0 ? 1 : 0.45;

        Describe();
        // Ends the method before the local function below.
        return;

        void AddService(string key, string name, string detail, IEnumerable<UIElement> tags)
        {
            // The selected row gets a check glyph and the accent colour.
            var current = key == _selected;
            var dot = Kit.Glyph(current ? "\uE73E" : "", 13, Kit.Accent); dot.Width = 22;
            var named = Kit.Named(Kit.T(name, 13, current ? Kit.Accent : Kit.Fg, bold: current), tags);
            named.Width = 300;
            var row = Kit.ClickRow(Kit.SideBySide(0, dot, named, Kit.T(detail, 12.5, Kit.Dim)), () =>
            {
                // The new _selected changes the signature, so this Update from the cached snapshot
                // rebuilds the list with the new highlight.
                _selected = key;
                _note.Text = "";
                if (_last != null) Update(_last);
            });
            _serviceList.Children.Add(row);
        }
    }

    /// <summary>
    /// Null when nothing is selected, when Automatic is selected, or when the selected key has left
    /// the latest snapshot.
    /// </summary>
    private Service? Chosen => _last?.Services.FirstOrDefault(s => s.Key == _selected);

    /// <summary>
    /// Only adapters in the current snapshot count; ticks for vanished adapters stay in _picked but
    /// are not used.
    /// </summary>
    private List<AdapterInfo> ChosenAdapters => _last?.Adapters.Where(a => _picked.GetValueOrDefault(a.Id)).ToList() ?? [];

    /// <summary>The settings the selected service stands for, including the encrypted form
    /// when it offers one and the tick box is on.</summary>
    private DnsConfig? Wanted()
    {
        // Automatic maps to a DnsConfig with default contents, which Describe presents as going
        // back to what the router hands out.
        if (_selected == Auto) return new DnsConfig();
        var s = Chosen;
        if (s == null) return null;
        return new DnsConfig
        {
            V4 = s.V4.ToList(),
            V6 = s.V6.ToList(),
            Doh = _encrypt.IsChecked == true && _encrypt.Visibility == Visibility.Visible ? Adapters.DohFor(s) : [],
        };
    }

    private void Describe()
    {
        var adapters = ChosenAdapters;
        var s = Chosen;
        var names = adapters.Count == 0 ? "no adapter (tick one above)" : string.Join(" and ", adapters.Select(a => a.Name));
        // Recomputed on every Describe, so switching to a service without DoH entries hides the
        // box.
        _encrypt.Visibility = Adapters.EncryptedDnsSupported && s?.Doh is { Length: > 0 } ? Visibility.Visible : Visibility.Collapsed;
        if (_selected == Auto)
        {
            _chosen.Text = "Automatic on " + names;
            _chosenDetail.Text = "IPv4 and IPv6 both go back to whatever the router hands out.";
        }
        else if (s == null)
        {
            _chosen.Text = "Choose a service above";
            _chosenDetail.Text = "";
        }
        else
        {
            _chosen.Text = s.Name + " on " + names;
            _chosenDetail.Text = $"IPv4: {DnsConfig.Describe(s.V4)}.  IPv6: {(s.V6.Count == 0 ? "this service has no IPv6 addresses, so IPv6 is set to automatic" : string.Join(", ", s.V6))}.  {s.Description}";
        }
        // Apply is enabled only with at least one ticked adapter and either Automatic or a service
        // found in the snapshot.
        var possible = adapters.Count > 0 && (_selected == Auto || s != null);
        _apply.IsEnabled = possible; _apply.Opacity = possible ? 1 : 0.45;
    }

    private async Task Run(TextBlock note, Func<Task<JobResult>> work)
    {
        // A second click while a job runs is ignored.
        if (_busy) return;
        _busy = true; note.Foreground = Kit.Dim; note.Text = "Waiting for the Windows permission prompt…";
        var r = await work();
        // A declined permission prompt is shown dim rather than as an error.
        note.Foreground = r.Ok ? Kit.Good : r.Declined ? Kit.Dim : Kit.Bad;
        note.Text = r.Message;
        // _busy is cleared before the refresh so the next Update runs, and the empty signature
        // forces it to rebuild.
        _busy = false; _signature = "";
        Kit.CheckNow?.Invoke();
        App.Refresh();
    }

    private Task Apply()
    {
        var adapters = ChosenAdapters;
        var wanted = Wanted();
        if (wanted == null || adapters.Count == 0) return Task.CompletedTask;
        // Chosen is not null here, because Wanted returned a config for a key other than
        // Automatic.
        var label = _selected == Auto ? "Automatic" : Chosen!.Name;
        return Run(_note, () => Switcher.Apply(App.Data, adapters, wanted, label));
    }

    private Task ApplyProfile(Profile p)
    {
        var all = _last?.Adapters ?? [];
        // An empty profile list resolves to the currently active adapters; otherwise only listed
        // Ids present in the snapshot are used.
        var adapters = p.Adapters.Count == 0 ? all.Where(a => a.Active).ToList() : all.Where(a => p.Adapters.Contains(a.Id)).ToList();
        if (adapters.Count == 0) { _profileNote.Foreground = Kit.Bad; _profileNote.Text = $"The adapter that \"{p.Name}\" is for is not connected."; return Task.CompletedTask; }
        // The stored DoH list is applied only if the profile was saved encrypted and encrypted DNS
        // is supported now.
        var config = new DnsConfig { V4 = p.Config.V4, V6 = p.Config.V6, Doh = p.Encrypted && Adapters.EncryptedDnsSupported ? p.Config.Doh : [] };
        return Run(_profileNote, () => Switcher.Apply(App.Data, adapters, config, "Profile " + p.Name));
    }

    private Task Restore() => Run(_restoreNote, () => Switcher.Restore(App.Data));

    private void SaveProfile()
    {
        var wanted = Wanted();
        var adapters = ChosenAdapters;
        var name = _profileName.Text.Trim();
        _profileNote.Foreground = Kit.Bad;
        if (wanted == null || adapters.Count == 0) { _profileNote.Text = "Choose adapters and a service first."; return; }
        if (name == "") { _profileNote.Text = "Give the profile a name first."; _profileName.Focus(); return; }
        // A case-insensitive match reuses the existing Id, so saving "home" when "Home" exists
        // updates it; otherwise Id is 0.
        var existing = _last?.Profiles.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        var service = Chosen;
        App.Data.SaveProfile(new Profile
        {
            Id = existing?.Id ?? 0,
            Name = name,
            ServiceKey = _selected,
            ServiceName = _selected == Auto ? "Automatic" : Chosen!.Name,
            Config = new DnsConfig { V4 = wanted.V4, V6 = wanted.V6, Doh = service != null ? Adapters.DohFor(service) : [] },
            Adapters = adapters.Count == 1 && adapters[0].Active ? [] : adapters.Select(a => a.Id).ToList(),
            Encrypted = wanted.Doh.Count > 0,
        });
        _profileNote.Foreground = Kit.Good;
        _profileNote.Text = existing == null ? $"Saved \"{name}\"." : $"Updated \"{name}\".";
        // The name box is emptied only after a successful save, so a failed attempt keeps the
        // typed name.
        _profileName.Clear();
        App.Refresh();
    }
}
