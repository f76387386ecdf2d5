/*
 * Shows the DNS service in use: four stat tiles, a 24-hour response-time chart, advice from the
 * latest benchmark, a table of adapters and tool buttons. Update receives LiveData and refreshes
 * the tiles and the adapter table each time. The chart, the day tile and the advice are refreshed
 * only when at least 30 seconds have passed since _chartAt. Shown resets _chartAt to 0, so the
 * first Update after the page appears refreshes them at once. The buttons navigate by page name,
 * request a check, or flush the DNS cache and report the result in _toolNote.
 */
using System.Windows;
using System.Windows.Controls;
using Signpost.Core;

namespace Signpost.Ui;

public sealed class OverviewPage : PageBase
{
	public override string Title => "Overview";
	readonly Stat _service = new("DNS in use", 24);
	readonly Stat _latest = new("Latest response", 24);
	readonly Stat _day = new("Last 24 hours", 24);
	readonly Stat _state = new("Right now", 24);
	/// <summary>
	/// With GapSec 1200, breaks of up to 20 minutes between samples are joined rather than drawn as
	/// gaps.
	/// </summary>
	readonly LineChart _chart = new() { Format = v => v.ToString("0") + " ms", GapSec = 1200 };
	readonly TextBlock _adviceHead = Kit.T("", 16, bold: true);
	readonly TextBlock _advice = Kit.T("", 13, Kit.Dim, wrap: true);
	readonly TextBlock _toolNote = Kit.T("", 12.5, Kit.Good, wrap: true);
	readonly Button _adviceButton = new() { HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
	readonly Cells _adapters = new(("Adapter", 1.3, false), ("Setting", 1.6, false), ("Servers in use", 2, false));
	/// <summary>
	/// Time of the last chart refresh, in the same seconds as d.Now; 0 forces a refresh.
	/// </summary>
	long _chartAt;

	public OverviewPage()
	{
		_adviceButton.Click += (_, _) => Kit.Navigate?.Invoke("Benchmark");
		var check = Kit.Ghost("Check now");
		check.Click += (_, _) => Kit.CheckNow?.Invoke();
		var flush = Kit.Ghost("Flush DNS cache");
		flush.Click += (_, _) =>
		{
			var ok = Adapters.Flush();
			_toolNote.Foreground = ok ? Kit.Good : Kit.Bad;
			_toolNote.Text = ok ? "The DNS cache was emptied." : "The DNS cache could not be emptied.";
		};
		var switchDns = Kit.Ghost("Switch DNS…");
		switchDns.Click += (_, _) => Kit.Navigate?.Invoke("Switch");
		Content = Kit.Stack(14,
			Kit.Tiles(_service, _latest, _day, _state),
			Kit.Titled("Response time of the DNS in use, last 24 hours", _chart),
			Kit.Card(Kit.Stack(8, Kit.Caption("From your last benchmark"), _adviceHead, _advice, _adviceButton), 16),
			Kit.Titled("This PC's adapters", _adapters),
			Kit.Card(Kit.SideBySide(10, check, flush, switchDns, _toolNote), 16));
	}

	public override void Shown() { _chartAt = 0; _toolNote.Text = ""; }

	public override void Update(LiveData d)
	{
		var snap = d.Snap;
		var s = d.InUse;
		// The name falls back from the service in use, to the snapshot's non-empty Service, to a
		// dash. Without a snapshot or a server, the subtitle reports no connection.
		_service.Set(s?.Name ?? (snap?.Service is { Length: > 0 } g ? g : "–"), snap != null && snap.Server is { Length: > 0 } sv ? sv + "  ·  " + snap.Adapter : "No network connection");
		if (snap != null && snap.LastCheck > 0)
		{
			// Both "fail" and "offline" count as no answer, and both turn the tiles red.
			var fail = snap.Status is "fail" or "offline";
			// "now" is shown when NextCheck is not in the future.
			_latest.Set(fail ? "No answer" : Fmt.Ms(snap.LastMs), "Checked " + Fmt.Ago(d.Now - snap.LastCheck) + "; next " + (snap.NextCheck > d.Now ? "in " + Fmt.Span(snap.NextCheck - d.Now) : "now"), fail ? Kit.Bad : snap.Status == "slow" ? Kit.Watch : null);
			var trouble = d.Trouble;
			_state.Set(St.Name(snap.Status), trouble == null ? "A cached lookup, timed every 5 minutes" : $"Since {Fmt.When(trouble.Start, d.Now)} ({Fmt.Span(d.Now - trouble.Start)})", snap.Status == "ok" ? Kit.Good : fail ? Kit.Bad : Kit.Watch);
		}
		else
		{
			_latest.Set("–", "The first check is on its way");
			_state.Set("–");
		}
		if (d.Now - _chartAt >= 30)
		{
			_chartAt = d.Now;
			var window = App.Data.Samples(d.Now - 86400, d.Now);
			// The median uses only non-NaN cached times, while the check count and the failure
			// count cover every sample in the window.
			var good = window.Where(x => !double.IsNaN(x.Cached)).Select(x => x.Cached).ToList();
			var fails = window.Count(x => x.Status is "fail" or "offline");
			_day.Set(good.Count == 0 ? "–" : Fmt.Ms(Bench.Percentile(good, 50)), window.Count == 0 ? "No checks yet" : $"Middle value of {window.Count} checks; {(fails == 0 ? "none failed" : fails + " failed")}", fails > 0 ? Kit.Watch : null);
			// Both series share one time array, indexed alike, from the same window.
			_chart.Set(window.Select(x => x.Ts).ToArray(), d.Now - 86400, d.Now,
				new ChartSeries { Name = "Cached lookup", Stroke = Kit.Accent, Values = window.Select(x => x.Cached).ToArray(), Fill = true },
				new ChartSeries { Name = "Uncached lookup", Stroke = Kit.Orange, Values = window.Select(x => x.Uncached).ToArray() });
			// The advice from the last finished benchmark, refreshed together with the chart.
			var run = App.Data.LatestRun();
			// A run id of 0 means no benchmark has finished.
			if (run == 0)
			{
				_adviceHead.Text = "No benchmark yet";
				_advice.Text = "Run a benchmark to see which DNS service is fastest and most reliable from this PC. It takes about a minute.";
				_adviceButton.Content = "Go to Benchmark";
			}
			else
			{
				var rec = Bench.Recommend(App.Data.Results(run));
				// First expects the id from LatestRun to appear in Runs.
				var r = App.Data.Runs().First(x => x.Id == run);
				_adviceHead.Text = rec.Headline;
				// Trim drops the trailing space when Extra is empty.
				_advice.Text = $"{rec.Why} {rec.Extra}".Trim() + "\nMeasured " + Fmt.When(r.Ts, d.Now) + ". " + Bench.Caveat;
				_adviceButton.Content = "Open the benchmark";
			}
		}
		// The table is rebuilt from scratch on every update.
		_adapters.Reset();
		foreach (var a in d.Adapters)
			_adapters.Add(Kit.Named(Kit.T(a.Name, 12.5), a.Active ? [Kit.Tag("Active", Kit.Good, "The adapter this PC reaches the internet through.")] : a.Virtual ? [Kit.Tag("VPN / virtual", Kit.Grey)] : []), Kit.T(a.Config.Text, 12.5, Kit.Dim, wrap: true), Kit.T(a.Effective.Count == 0 ? "None" : string.Join(", ", a.Effective), 12.5, Kit.Dim, wrap: true));
		if (d.Adapters.Count == 0) _adapters.Empty("No connected adapter.");
	}
}
