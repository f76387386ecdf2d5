/*
 * Runs a benchmark of the catalog's services on a background task, saves each finished run through
 * App.Data, and shows any stored run as a recommendation, a bar chart, a ranked table and a list
 * of past runs. Start hands the work to Bench.Run, saves the results, and records the new run id
 * in _shown. Render then reads everything back from App.Data and rebuilds every control. The two
 * fields _shown and _compare pick the run to display and the run to compare against, and Render
 * resets either one when it points at a run that no longer exists.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Signpost.Core;
using static Signpost.Core.Fmt;

namespace Signpost.Ui
{
    public sealed class BenchmarkPage : PageBase
    {
        public override string Title => "Benchmark";

        // Starts a run from elsewhere in the app, unless one is already going.
        public static System.Action StartRequested;

        readonly Button _run = new Button { Content = "Run benchmark", MinWidth = 150 };
        readonly Button _cancel = Kit.Ghost("Cancel");
        readonly Button _export = Kit.Ghost("Export this run as CSV");
        readonly Button _exportAll = Kit.Ghost("Export all runs");
        readonly Button _switch = new Button { HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        readonly Meter _meter = new Meter();
        readonly TextBlock _progress = Kit.T("", 12.5, Kit.Dim, false, true);
        readonly TextBlock _head = Kit.T("", 18, null, true), _why = Kit.T("", 13, null, false, true),
            _extra = Kit.T("", 13, Kit.Dim, false, true), _exportNote = Kit.T("", 12.5, Kit.Dim), _runTitle = Kit.T("", 12.5, Kit.Dim, false, true);
        /// <summary>
        /// These cards are built in the constructor, and Render only changes whether they are
        /// visible.
        /// </summary>
        readonly Border _adviceCard, _resultsCard, _chartCard;
        readonly BarChart _bars = new BarChart();
        readonly Cells _table, _runs;

        /// <summary>
        /// Non-null only while a run is in progress, so it doubles as the "running" flag that Start
        /// and StartRequested check.
        /// </summary>
        System.Threading.CancellationTokenSource _stop;
        /// <summary>
        /// Run ids; 0 means no run is shown or nothing is compared.
        /// </summary>
        long _shown, _compare;
        string _pick = "";
        /// <summary>
        /// Latest live data passed to Update; Start uses its adapter in preference to asking
        /// Adapters again.
        /// </summary>
        LiveData _last;

        public BenchmarkPage()
        {
            // Each new page replaces this static hook, so it always starts a run on the most
            // recently built page.
            StartRequested = () => { if (_stop == null) Start(); };
            _run.Click += (_, _) => Start();
            // Cancel only signals the token; Start notices it after Bench.Run returns and then
            // discards the results.
            _cancel.Click += (_, _) => _stop?.Cancel();
            _cancel.Visibility = _meter.Visibility = Visibility.Collapsed;

            _export.Click += (_, _) => Kit.RunExport(_exportNote, "signpost-benchmark", "rows",
                f => Export.Benchmarks(App.Data, _shown, f));
            // Passes null in place of a run id for the all-runs export.
            _exportAll.Click += (_, _) => Kit.RunExport(_exportNote, "signpost-benchmarks", "rows",
                f => Export.Benchmarks(App.Data, null, f));
            // The recommended key reaches SwitchPage through its static Preselect before
            // navigating; it is "" when there is no recommendation.
            _switch.Click += (_, _) => { SwitchPage.Preselect = _pick; Kit.Navigate?.Invoke("Switch"); };

            _adviceCard = Kit.Card(Kit.Stack(8, Kit.Caption("Recommendation"), _head, _why, _extra, _switch,
                Kit.T(Bench.Caveat,
                    12, Kit.Faint, false, true)), 16);

            _chartCard = Kit.Titled("Lookup times", _bars);

            _table = new Cells(("#", 0.0, true), ("Service", 2.6, false), ("Cached", 1.5, true), ("Uncached", 1.5, true),
                ("Answered", 0.9, true), ("DNS-over-HTTPS", 0.0, false), ("Checks DNSSEC", 0.0, false),
                ("Made-up answers", 0.0, false), ("Change", 1.1, true));

            _resultsCard = Kit.Card(Kit.Stack(10, Kit.Caption("Ranked results"), _runTitle, _table,
                Kit.T("Cached and uncached show the middle value, then the slowest 5%. \"Answered\" is the share " +
                      "of questions that got a proper reply. The ranking goes by the cached and uncached middle " +
                      "values together; services that dropped more than 5% of the questions are placed below the " +
                      "ones that did not.", 12, Kit.Faint, false, true),
                Kit.SideBySide(10, _export, _exportAll, _exportNote)), 16);

            _runs = new Cells(("Run", 1.4, false), ("Adapter", 1.0, false), ("Services", 0.6, true),
                ("Fastest", 1.6, false), ("", 0, true));

            Content = Kit.Stack(14,
                Kit.Card(Kit.Stack(12,
                    Kit.SideBySide(12, _run, _cancel, _progress),
                    _meter,
                    Kit.T($"Signpost sends each service the same {Bench.QueriesPerService} questions, directly and not " +
                          "through Windows: popular names it will have cached, made-up names it has to fetch fresh, " +
                          "and three feature checks. The services take turns question by question, in a new random " +
                          "order every round, so a momentary hiccup on your line cannot land on just one of them. " +
                          "That is a small, fixed load: about what a web browser sends opening a few pages.",
                        12, Kit.Faint, false, true)), 16),
                _adviceCard, _chartCard, _resultsCard,
                Kit.Titled("Every run so far", Kit.Stack(8, _runs,
                    Kit.T("Runs are kept so they can be compared. \"Compare\" shows, in the Change column, how much " +
                          "faster or slower each service was than in that run.", 12, Kit.Faint, false, true))));
        }

        // ---------------------------------------------------------------- run

        async void Start()
        {
            // Doing nothing while _stop is set also keeps a second click or an external request
            // from starting an overlapping run.
            if (_stop != null || !Licensing.Full) return;     // running, or the full version is not on
            var active = _last?.Active ?? Adapters.Active();
            var services = Catalog.All(App.Data, active);
            // With no adapter, _stop is still null, so a later attempt can try again.
            if (active == null)
            {
                _progress.Text = "There is no network connection to measure over.";
                return;
            }

            _stop = new System.Threading.CancellationTokenSource();
            // The local copy keeps this run's token reachable after the await, even once _stop has
            // been cleared.
            var stop = _stop;
            _run.IsEnabled = false;
            _run.Opacity = 0.5;
            _cancel.Visibility = _meter.Visibility = Visibility.Visible;
            _meter.Value = 0;

            // Progress<T> created on the UI thread posts each report back to that thread, so the
            // controls can be updated from Bench.Run's thread-pool work. For example, Done 30 of
            // Total 120 sets the meter to 0.25 and the text to 25%, using integer division.
            var progress = new System.Progress<Bench.Progress>(p =>
            {
                _meter.Value = (double)p.Done / p.Total;
                _progress.Text = $"{p.What}…  {p.Done * 100 / p.Total}%";
            });

            try
            {
                // The cast is needed because Progress<T> implements Report explicitly; the Report
                // method is what Bench.Run receives.
                var results = await System.Threading.Tasks.Task.Run(() => Bench.Run(services, ((System.IProgress<Bench.Progress>)progress).Report, stop.Token));
                if (stop.IsCancellationRequested)
                    _progress.Text = "Cancelled. Nothing was recorded.";
                else
                {
                    // SaveRun returns the new run's id, which becomes the displayed run; any
                    // earlier comparison is cleared.
                    _shown = App.Data.SaveRun(Now, active.Name, active.Gateway, false, results);
                    _compare = 0;
                    _progress.Text = $"Done: {results.Count} services measured.";
                }
            }
            catch (System.Exception e)
            {
                // The exception is logged and shown but not rethrown, so the reset below still
                // runs.
                Log.Write("Benchmark: " + e);
                _progress.Text = "The benchmark stopped: " + e.Message;
            }

            // This runs after success, cancellation or error alike and re-enables the page for the
            // next run.
            _stop = null;
            _run.IsEnabled = true;
            _run.Opacity = 1;
            _cancel.Visibility = _meter.Visibility = Visibility.Collapsed;
            Render();
        }

        /// <summary>
        /// Clears the previous export message and, if no run has been chosen yet, shows the latest
        /// one.
        /// </summary>
        public override void Shown()
        {
            _exportNote.Text = "";
            if (_shown == 0) _shown = App.Data.LatestRun();
            Render();
        }

        /// <summary>
        /// Only stores the data; nothing is repainted here.
        /// </summary>
        public override void Update(LiveData d) => _last = d;

        // -------------------------------------------------------------- paint

        static string Tri(int v, string yes, string no) => v == 1 ? yes : v == 0 ? no : "–";

        /// <summary>
        /// Rebuilds the whole page from App.Data. It is called after a run, when the page is shown,
        /// and after each Show, Compare or Delete click.
        /// </summary>
        void Render()
        {
            var runs = App.Data.Runs();
            // If the shown run has been deleted, this falls back to the first run listed, or 0
            // when there are none.
            if (runs.All(r => r.Id != _shown)) _shown = runs.FirstOrDefault()?.Id ?? 0;
            // A comparison is dropped when its run is gone or is the run being shown, since
            // comparing a run with itself is meaningless.
            if (runs.All(r => r.Id != _compare) || _compare == _shown) _compare = 0;

            var results = _shown == 0 ? new List<Result>() : App.Data.Results(_shown);
            var compared = _compare == 0 ? new Dictionary<string, Result>()
                                         : App.Data.Results(_compare).ToDictionary(r => r.Key);
            bool has = results.Count > 0;
            _chartCard.Visibility = _resultsCard.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
            // The advice card appears and disappears together with the chart and results.
            _adviceCard.Visibility = _chartCard.Visibility;

            // The runs
            _runs.Reset();
            // The row buttons are recreated on every render, and each handler captures its own run
            // r.
            foreach (var r in runs)
            {
                var show = Kit.Ghost(r.Id == _shown ? "Showing" : "Show");
                show.IsEnabled = r.Id != _shown;
                show.Click += (_, _) => { _shown = r.Id; Render(); };
                var cmp = Kit.Ghost(r.Id == _compare ? "Stop comparing" : "Compare");
                // Hidden rather than Collapsed keeps the button's space in the shown run's row, so
                // the columns stay aligned.
                cmp.Visibility = r.Id == _shown ? Visibility.Hidden : Visibility.Visible;
                // Clicking the run that is already being compared turns comparison off.
                cmp.Click += (_, _) => { _compare = r.Id == _compare ? 0 : r.Id; Render(); };
                var del = Kit.Ghost("Delete");
                del.Click += (_, _) =>
                {
                    // Only OK deletes. Render then repairs _shown and _compare if they pointed at
                    // the deleted run.
                    if (System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this),
                        "Delete the run of " + Full(r.Ts) + "?", "Signpost", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
                    App.Data.DeleteRun(r.Id);
                    Render();
                };

                _runs.Add(
                    Kit.T(Full(r.Ts), 12.5, r.Id == _shown ? Kit.Accent : Kit.Fg),
                    Kit.T(r.Adapter, 12.5, Kit.Dim),
                    Kit.T($"{r.Services}", 12.5, Kit.Dim),
                    Kit.T(r.Best, 12.5, Kit.Dim),
                    Kit.SideBySide(8, show, cmp, del));
            }
            if (runs.Count == 0) _runs.Empty("No runs yet. Press \"Run benchmark\" above.");

            if (!has) return;
            // has is true only when _shown is non-zero and the checks above kept it in runs, so
            // First finds it; likewise a non-zero _compare is in runs here.
            var run = runs.First(r => r.Id == _shown);
            _runTitle.Text = $"Run of {Full(run.Ts)} on {run.Adapter}" +
                             (_compare != 0 ? $", compared with the run of {Full(runs.First(r => r.Id == _compare).Ts)}" : "");

            var advice = Bench.Recommend(results);
            _head.Text = advice.Headline;
            _why.Text = advice.Why;
            _extra.Text = advice.Extra;
            _extra.Visibility = advice.Extra == "" ? Visibility.Collapsed : Visibility.Visible;
            _pick = advice.Pick?.Key ?? "";
            _switch.Content = advice.Pick == null ? "" : $"Switch to {advice.Pick.Name}…";
            // The switch button is hidden when there is no pick, when the pick is already in use,
            // or when the headline begins with "Your current".
            _switch.Visibility = advice.Pick == null || advice.Pick.InUse || advice.Headline.StartsWith("Your current")
                ? Visibility.Collapsed : Visibility.Visible;

            // Bars follow the order of results, which is the same order the table uses.
            _bars.Set(results.Select(r => new Bar
            {
                Label = r.Name, Highlight = r.InUse,
                Cached = r.CachedMed, CachedHi = r.CachedP95,
                Uncached = r.UncachedMed, UncachedHi = r.UncachedP95,
                Note = r.Dead ? "did not answer" : Ms(r.CachedMed) + "  ·  " + Ms(r.UncachedMed)
            }).ToList());

            _table.Reset();
            foreach (var r in results)
            {
                var tags = new List<UIElement>();
                if (r.InUse) tags.Add(Kit.Tag("Current", Kit.Accent, "What this PC is using now."));
                // "Recommended" is added only when the pick is not the service already in use,
                // which already has "Current".
                if (r.Key == _pick && !r.InUse) tags.Add(Kit.Tag("Recommended", Kit.Good));
                if (Cat.Filters(r.Category))
                    tags.Add(Kit.Tag(Cat.Name(r.Category), Kit.Grey, "This service hides some names on purpose."));

                var name = Kit.Named(Kit.T(r.Name, 12.5, r.Dead ? Kit.Faint : Kit.Fg), tags);
                name.ToolTip = r.Address;

                string change = "";
                System.Windows.Media.Brush brush = null;
                // A change is shown only when the service appears in both runs and both scores are
                // numbers. For example, a score of 23 against an old 30 gives d = −7, shown as "−"
                // plus Ms(7) in the Good colour; a difference under 0.5 shows "same", and a
                // positive one uses Watch.
                if (compared.TryGetValue(r.Key, out var old) && !double.IsNaN(old.Score) && !double.IsNaN(r.Score))
                {
                    double d = r.Score - old.Score;
                    change = System.Math.Abs(d) < 0.5 ? "same" : (d < 0 ? "−" : "+") + Ms(System.Math.Abs(d));
                    brush = System.Math.Abs(d) < 0.5 ? Kit.Dim : d < 0 ? Kit.Good : Kit.Watch;
                }
                else if (_compare != 0) change = "not in that run";

                // Dead services show dashes. Answered is coloured Bad below 95%, Watch below 99%
                // and Good otherwise, so 97.3 shows "97.3%" in Watch. Tri turns 1 and 0 into its
                // two words and any other value into a dash. A Fake value of 1 is coloured Bad.
                _table.Add(
                    Kit.T(r.Rank.ToString(), 12.5, Kit.Dim),
                    name,
                    Kit.T(r.Dead ? "–" : Ms(r.CachedMed) + "  /  " + Ms(r.CachedP95), 12.5, Kit.Dim),
                    Kit.T(r.Dead ? "–" : Ms(r.UncachedMed) + "  /  " + Ms(r.UncachedP95), 12.5, Kit.Dim),
                    Kit.T(r.Dead ? "none" : $"{r.Reliability:0.#}%", 12.5,
                        r.Dead || r.Reliability < 95 ? Kit.Bad : r.Reliability < 99 ? Kit.Watch : Kit.Good),
                    Kit.T(r.Dead ? "–" : Tri(r.Doh, "Answers", "No"), 12.5, Kit.Dim),
                    Kit.T(r.Dead ? "–" : Tri(r.Dnssec, "Yes", "No"), 12.5, Kit.Dim),
                    Kit.T(r.Dead ? "–" : Tri(r.Fake, "Yes", "No"), 12.5, r.Fake == 1 ? Kit.Bad : Kit.Dim),
                    Kit.T(change, 12.5, brush ?? Kit.Faint));
            }
        }
    }
}
