/*
 * Two pages sit on one base type. LookupPage keeps a row of service check boxes in step with the
 * LiveData that Update receives. Look then sends one DNS question to every ticked service at once
 * and shows one card per reply, side by side. HistoryPage redraws at most every 30 seconds of
 * LiveData time, reading the stored samples, incidents and setting changes for the chosen range of
 * days into charts, tiles and tables. Its range pills and Shown clear the timestamp so that the
 * next Update redraws.
 */
using System.Linq;
using Signpost.Core;

namespace Signpost.Ui;

// Look a name up through any DNS service, all at once, and compare what comes back.
public sealed class LookupPage : PageBase
{
    readonly System.Windows.Controls.TextBox         _name;
    readonly System.Windows.Controls.Button          _go;
    readonly System.Windows.Controls.WrapPanel       _types;
    readonly System.Windows.Controls.WrapPanel       _services;
    readonly System.Windows.Controls.Primitives.UniformGrid _answers;
    readonly System.Windows.Controls.TextBlock       _note;
    /// <summary>
    /// One check box per service Key, reused on each rebuild so a tick survives when the service
    /// list changes. Entries for services that disappear stay in the dictionary.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<string, System.Windows.Controls.CheckBox> _boxes = new();

    /// <summary>
    /// Set by the type pills and starts at Rr.A, which matches the pill selected at start.
    /// </summary>
    ushort _type = Rr.A;
    string _signature = "";
    /// <summary>
    /// Stops a second lookup, from Enter or a click, from starting while one is still awaiting
    /// replies.
    /// </summary>
    bool _busy;
    /// <summary>
    /// Look takes its service list from here, so before the first Update it finds no services and
    /// asks the user to tick one.
    /// </summary>
    LiveData? _last;

    public override string Title => "Lookup";

    public LookupPage()
    {
        _name    = Inputs.Box(320, "A name to look up, such as example.com");
        _go      = new System.Windows.Controls.Button { Content = "Look up", MinWidth = 110 };
        // Pills carry the record type as an int, so the callback casts it back to ushort.
        _types   = Kit.Pills(Rr.Askable.Select(t => (t.Name, (int)t.Type)).ToArray(), Rr.A, v => _type = (ushort)v);
        _services = new System.Windows.Controls.WrapPanel();
        _answers = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3 };
        _note    = Kit.T("", 12.5, Kit.Dim, wrap: true);

        _go.Click += async (_, _) => await Look();
        _name.KeyDown += async (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) await Look(); };

        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(12, Kit.SideBySide(12, _name, _go, _note), _types,
                Kit.Caption("Ask these services"), _services,
                Kit.T("The question goes straight to each ticked service, not through Windows, and the answers are shown side by side. " +
                      "Differences are normal for big sites, which hand out different addresses in different places; a filtering service answering differently from the rest is the filter at work.",
                      12, Kit.Faint, wrap: true))),
            _answers);
    }

    public override void Update(LiveData d)
    {
        _last = d;
        // Key and Name joined per service, for example "k1Name1|k2Name2". The boxes are rebuilt
        // only when this text changes, not on every refresh.
        var sig = string.Join("|", d.Services.Select(s => s.Key + s.Name));
        if (sig == _signature) return;
        _signature = sig;
        _services.Children.Clear();
        int i = 0;
        foreach (var s in d.Services)
        {
            // An existing box keeps its tick. A new box is ticked if the service is in use, or if
            // it is among the first three new standard services not in use. The counter only moves
            // when InUse is false and the category is standard, because of short-circuiting.
            bool check = _boxes.TryGetValue(s.Key, out var old) ? old.IsChecked == true
                       : s.InUse || (s.Category == "standard" && i++ < 3);
            var box = Inputs.Check(s.Name, check);
            box.Margin = new(0, 0, 18, 8);
            box.ToolTip = s.Addresses;
            _boxes[s.Key] = box;
            _services.Children.Add(box);
        }
    }

    async System.Threading.Tasks.Task Look()
    {
        // Returns without any note while busy or without the full licence.
        if (_busy || !Licensing.Full) return;
        var name = _name.Text.Trim();
        // Only ticked services whose Primary parses as an IP address are asked. Ticked ones that
        // fail that check are silently left out.
        var services = _last?.Services.Where(s => _boxes.TryGetValue(s.Key, out var b) && b.IsChecked == true && Net.IsIp(s.Primary, out _)).ToList() ?? new();
        _note.Foreground = Kit.Bad;
        // Wants a single word with at least one dot, so "localhost" or "my site.com" is refused.
        if (name == "" || name.Contains(' ') || !name.Contains('.')) { _note.Text = "Type a full name, such as example.com."; return; }
        if (services.Count == 0) { _note.Text = "Tick at least one service."; return; }

        _busy = true; _note.Foreground = Kit.Dim; _note.Text = "Asking…";
        // Copied before the await so that a pill clicked mid-lookup cannot change the type used to
        // label the replies.
        var type = _type;
        try
        {
            // Each question runs on the thread pool with 2000 as its timeout argument. WhenAll
            // keeps input order, so replies[i] belongs to services[i].
            var replies = await System.Threading.Tasks.Task.WhenAll(services.Select(s => System.Threading.Tasks.Task.Run(() => DnsWire.Ask(System.Net.IPAddress.Parse(s.Primary), name, type, 2000))));
            _answers.Children.Clear();
            // Never more columns than cards, so two services give two columns and five give three.
            _answers.Columns = System.Math.Min(3, services.Count);
            for (int i = 0; i < services.Count; i++) _answers.Children.Add(Answer(services[i], replies[i], type));
            _note.Text = $"{Rr.Name(type)} records for {DnsWire.Ascii(name)}, asked at {System.DateTime.Now:HH:mm:ss}.";
        }
        catch (System.Exception e) { _note.Foreground = Kit.Bad; _note.Text = "The lookup failed: " + e.Message; }
        // Placed after the try/catch so the flag is cleared both on success and after a caught
        // failure.
        _busy = false;
    }

    static System.Windows.Controls.Border Answer(Service s, DnsReply r, ushort type)
    {
        var stack = new System.Windows.Controls.StackPanel();
        stack.Children.Add(Kit.T(s.Name, 14, bold: true));
        stack.Children.Add(Kit.T(s.Primary + (r.Arrived ? "   ·   " + Fmt.Ms(r.Ms) : ""), 12, Kit.Dim));
        // An arrived NoError reply with no answers reads "No A record", for example. Anything else
        // shows RcodeName. Answered replies are coloured Watch for NxDomain and Good otherwise,
        // and unanswered ones are coloured Bad.
        var state = Kit.T(r.Arrived && r.Rcode == DnsWire.NoError && r.Answers.Count == 0 ? "No " + Rr.Name(type) + " record" : r.RcodeName,
            12.5, r.Answered ? (r.Rcode == DnsWire.NxDomain ? Kit.Watch : Kit.Good) : Kit.Bad, bold: true);
        state.Margin = new(0, 8, 0, 6);
        stack.Children.Add(state);
        foreach (var a in r.Answers)
        {
            // The type name is padded to five characters in a monospaced font so the data lines
            // up. Records of other types in the reply are dimmed.
            var line = Kit.T($"{Rr.Name(a.Type),-5} {a.Data}", 12.5, a.Type == type ? Kit.Fg : Kit.Dim, wrap: true);
            line.FontFamily = new System.Windows.Media.FontFamily("Consolas");
            line.ToolTip = $"{a.Name}   (kept for {a.Ttl} seconds)";
            stack.Children.Add(line);
        }
        var card = Kit.Card(stack);
        card.Margin = new(0, 0, 14, 14);
        card.VerticalAlignment = System.Windows.VerticalAlignment.Top;
        return card;
    }
}

// What this PC's DNS has actually been doing: response time in use, failures, and the moments where it was
// failing or slow, which is what makes a bad connection or a slow site explainable afterwards.
public sealed class HistoryPage : PageBase
{
    /// <summary>
    /// LiveData time of the last redraw. Zero means the next Update redraws at once.
    /// </summary>
    long _at;
    public override string Title => "History";

    readonly Stat _checks = new("Checks", 24), _failed = new("Failed", 24), _median = new("Middle cached time", 24), _worst = new("Slowest", 24);
    readonly LineChart _chart = new()
    {
        Format = v => v.ToString("0") + " ms", Height = 220,
    };
    readonly LineChart _failChart = new() { Format = v => v.ToString("0") + "%", Height = 120, YMin = 0, YMax = 100 };
    readonly Cells _incidents = new(("From", 1.2, false), ("Until", 1.2, false), ("Lasted", .7, false), ("What", 1.1, false), ("DNS in use", 1.8, false), ("Slowest", .8, true));
    readonly Cells _changes = new(("When", 1, false), ("Adapter", .9, false), ("Was", 2, false), ("Now", 2, false), ("By", 1.1, false));
    readonly System.Windows.Controls.TextBlock _exportNote = Kit.T("", 12.5, Kit.Dim);
    /// <summary>
    /// Number of days shown: 1, 7 or 30 from the range pills.
    /// </summary>
    int _days = 1;

    public HistoryPage()
    {
        // Clearing _at makes the refresh that follows redraw now rather than waiting out the
        // 30-second gap.
        var range = Kit.Pills(new[] { ("Day", 1), ("Week", 7), ("Month", 30) }, 1, v => { _days = v; _at = 0; App.Refresh(); });
        var exportCsv = Kit.Ghost("Export checks as CSV");
        exportCsv.Click += (_, _) => Kit.RunExport(_exportNote, "signpost-history", "checks", f => Export.History(App.Data, Fmt.Now - _days * 86400L, Fmt.Now, f));
        var exportAll = Kit.Ghost("Export everything");
        // A range from 0 to half of long.MaxValue, wide enough to include every stored check.
        exportAll.Click += (_, _) => Kit.RunExport(_exportNote, "signpost-history-all", "checks", f => Export.History(App.Data, 0, long.MaxValue / 2, f));
        var exportIncidents = Kit.Ghost("Export bad periods");
        exportIncidents.Click += (_, _) => Kit.RunExport(_exportNote, "signpost-bad-periods", "periods", f => Export.Incidents(App.Data, 0, f));
        Content = Kit.Stack(14,
            range,
            Kit.Tiles(_checks, _failed, _median, _worst),
            Kit.Titled("Response time of the DNS in use", _chart),
            Kit.Titled("Checks that failed", _failChart),
            Kit.Titled("When DNS was failing or slow", _incidents),
            Kit.Titled("Changes to this PC's DNS settings",
                Kit.Stack(8, _changes, Kit.T("Changes Signpost made itself are listed too, so the record is complete. A change by anything else also raises a notice, unless that is switched off in Settings.", 12, Kit.Faint, wrap: true))),
            Kit.Card(Kit.Stack(8,
                Kit.SideBySide(10, exportCsv, exportAll, exportIncidents, _exportNote),
                Kit.T("Every five minutes Signpost times four lookups against the DNS this PC is using: three popular names and one made-up name that has to be fetched fresh. While " +
                      "something is wrong it checks every minute. Nothing recorded is ever deleted.", 12, Kit.Faint, wrap: true))));
    }

    public override void Shown() => _at = 0;

    public override void Update(LiveData d)
    {
        // Redraws at most once per 30 seconds of d.Now, because each redraw queries storage
        // several times.
        if (d.Now - _at < 30) return;
        _at = d.Now;
        long from = d.Now - _days * 86400L;
        var samples = App.Data.Samples(from, d.Now);

        // Long periods are drawn as averages per bucket so a month does not become unreadable.
        int bucket = _days == 1 ? 0 : _days == 7 ? 3600 : 6 * 3600;
        // In a bucket, a sample at Ts 7300 with a 3600 bucket falls in group 2 and is plotted at
        // 7200 + 1800 = 9000, the bucket's middle.
        var rows = bucket == 0
            ? samples.Select(s => (s.Ts, s.Cached, s.Uncached, Fail: s.Sent == 0 ? 0 : 100.0 * s.Failed / s.Sent)).ToList()
            : samples.GroupBy(s => s.Ts / bucket).Select(g => (
                Ts: g.Key * bucket + bucket / 2,
                Cached: Avg(g.Select(s => s.Cached)), Uncached: Avg(g.Select(s => s.Uncached)),
                Fail: 100.0 * g.Sum(s => s.Failed) / System.Math.Max(1, g.Sum(s => s.Sent)))).ToList();
        var ts = rows.Select(p => p.Ts).ToArray();

        // Twenty minutes for raw samples, or 2.5 buckets: 9000 seconds for a week and 54000 for a
        // month.
        _chart.GapSec = _failChart.GapSec = bucket == 0 ? 20 * 60 : bucket * 2.5;
        _chart.Set(ts, from, d.Now,
            new ChartSeries { Name = "Cached lookup", Stroke = Kit.Accent, Fill = true, Values = rows.Select(p => p.Cached).ToArray() },
            new ChartSeries { Name = "Uncached lookup", Stroke = Kit.Orange, Values = rows.Select(p => p.Uncached).ToArray() });
        _failChart.Set(ts, from, d.Now,
            new ChartSeries { Name = "Lookups unanswered", Stroke = Kit.Bad, Fill = true, Values = rows.Select(p => p.Fail).ToArray() });

        // Samples with no cached time (NaN) are left out of the median, percentile and slowest
        // figures.
        var cached = samples.Where(s => !double.IsNaN(s.Cached)).Select(s => s.Cached).ToList();
        int sent = samples.Sum(s => s.Sent), failed = samples.Sum(s => s.Failed);
        _checks.Set(samples.Count.ToString("N0"), samples.Count == 0 ? "None in this period yet" : $"{sent:N0} lookups");
        // For example, 3 failed of 400 sent shows "0.75%". With nothing sent, it shows a dash and
        // no detail.
        _failed.Set(sent == 0 ? "–" : $"{100.0 * failed / sent:0.##}%", sent == 0 ? null : $"{failed:N0} of {sent:N0} lookups unanswered", failed > 0 ? Kit.Watch : Kit.Good);
        _median.Set(cached.Count == 0 ? "–" : Fmt.Ms(Bench.Percentile(cached, 50)), cached.Count == 0 ? null : "Slowest 5% at " + Fmt.Ms(Bench.Percentile(cached, 95)));
        // MaxBy runs over the same NaN-free samples, so it always has at least one item when
        // cached is non-empty.
        _worst.Set(cached.Count == 0 ? "–" : Fmt.Ms(cached.Max()), cached.Count == 0 ? null : Fmt.When(samples.Where(s => !double.IsNaN(s.Cached)).MaxBy(s => s.Cached).Ts, d.Now));

        _incidents.Reset();
        var incidents = App.Data.Incidents(from);
        foreach (var i in incidents)
            _incidents.Add(
                Kit.T(Fmt.When(i.Start, d.Now), 12.5), Kit.T(i.Open ? "Still going on" : Fmt.When(i.End, d.Now), 12.5, i.Open ? Kit.Bad : Kit.Dim),
                Kit.T(i.End - i.Start < 60 ? "One check" : Fmt.Span(i.End - i.Start), 12.5, Kit.Dim),
                Kit.T(St.Name(i.Kind), 12.5, i.Kind == "slow" ? Kit.Watch : i.Kind == "offline" ? Kit.Grey : Kit.Bad),
                Kit.T(i.Service, 12.5, Kit.Dim), Kit.T(i.Kind == "slow" ? Fmt.Ms(i.WorstMs) : "–", 12.5, Kit.Dim));
        if (incidents.Count == 0)
            _incidents.Empty("No failing or slow periods in this time. \"Connection down\" would mean outside DNS services were silent too, so the line itself was down rather than your DNS.");

        _changes.Reset();
        // The changes are filtered to the chosen period after fetching, so only those within the
        // fetched set can appear.
        var changes = App.Data.Changes(100).Where(c => c.Ts >= from).ToList();
        foreach (var c in changes)
            _changes.Add(
                Kit.T(Fmt.When(c.Ts, d.Now), 12.5), Kit.T(c.Adapter, 12.5, Kit.Dim),
                Kit.T(c.Was, 12.5, Kit.Dim, wrap: true), Kit.T(c.Now, 12.5, Kit.Fg, wrap: true),
                Kit.T(c.BySignpost ? "Signpost" + (c.Note == "" ? "" : " (" + c.Note + ")") : "Something else", 12.5, c.BySignpost ? Kit.Dim : Kit.Watch, wrap: true));
        if (changes.Count == 0) _changes.Empty("No changes in this time.");
    }

    /// <summary>
    /// NaN values are ignored. If all are NaN, or there are none, it returns NaN, so that bucket
    /// keeps no average.
    /// </summary>
    static double Avg(System.Collections.Generic.IEnumerable<double> values)
    {
        var v = values.Where(x => !double.IsNaN(x)).ToList();
        return v.Count == 0 ? double.NaN : v.Average();
    }
}
