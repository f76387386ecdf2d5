/*
 * Writes benchmark results, monitoring samples and incidents from Db as CSV files. Each public
 * method gathers its rows and hands them, with a header, to Write. Write overwrites the file and
 * turns each value into text with Cell. Each method returns the number of data rows written.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace Signpost.Core;

/// <summary>CSV out of what the check kept, for spreadsheets and for bug reports.</summary>
public static class Export
{
    private static string Cell(object? v)
    {
        // NaN and null become empty cells, doubles keep at most three decimals with a dot whatever
        // the locale (12.34567 gives 12.346), and bools become yes or no.
        string s = v switch
        {
            null => "",
            double d => double.IsNaN(d) ? "" : d.ToString("0.###", CultureInfo.InvariantCulture),
            bool b => b ? "yes" : "no",
            _ => v.ToString() ?? ""
        };
        // Spreadsheets run anything that starts with one of these.
        if (s.Length > 0 && s[0] is '+' or '-' or '=' or '@' && !double.TryParse(s, NumberStyles.Float,
                CultureInfo.InvariantCulture, out _)) s = "'" + s;
        // After the guard above, where "=SUM" becomes "'=SUM" but "-5" stays because it parses as
        // a number, a value holding a comma, quote or line break is quoted and its quotes doubled,
        // so a"b becomes "a""b".
        return s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    }

    private static int Write(string file, string[] header, IEnumerable<object?[]> rows)
    {
        int n = 0;
        // UTF-8 with a byte-order mark, so Excel reads non-ASCII text right.
        using var w = new StreamWriter(file, false, new UTF8Encoding(true));
        w.WriteLine(string.Join(",", header));
        // Only data lines are counted, so the header is not included in the result.
        foreach (var row in rows) { w.WriteLine(string.Join(",", row.Select(Cell))); n++; }
        return n;
    }

    /// <summary>The local time, because that is what the screen shows.</summary>
    private static string Stamp(long ts) => Fmt.Local(ts).ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>True, false, or nothing — never "unknown" in a spreadsheet.</summary>
    private static string Tri(int v) => v == 1 ? "yes" : v == 0 ? "no" : "";

    public static int Benchmarks(Db db, long? runId, string file)
    {
        // A null runId exports every run, oldest first; otherwise only the run with that id.
        var runs = db.Runs().Where(r => !runId.HasValue || r.Id == runId).OrderBy(r => r.Ts).ToList();
        // One line per result of each run, with the run's columns repeated on each line.
        return Write(file, new[]
        {
            "run", "run_time", "adapter", "rank", "service", "category", "address", "in_use",
            "cached_median_ms", "cached_slowest5pct_ms", "cached_average_ms",
            "uncached_median_ms", "uncached_slowest5pct_ms", "uncached_average_ms",
            "queries_sent", "queries_answered", "answered_pct",
            "dns_over_https", "validates_dnssec", "fake_answers"
        }, runs.SelectMany(run => db.Results(run.Id).Select(r => new object?[]
        {
            run.Id, Stamp(run.Ts), run.Adapter, r.Rank, r.Name, Cat.Name(r.Category), r.Address,
            r.InUse, r.CachedMed, r.CachedP95, r.CachedAvg, r.UncachedMed, r.UncachedP95, r.UncachedAvg,
            r.Sent, r.Answered, Math.Round(r.Reliability, 1),
            Tri(r.Doh), Tri(r.Dnssec), Tri(r.Fake)
        })));
    }

    public static int History(Db db, long from, long to, string file) =>
        Write(file, new[] { "time", "server", "service", "status", "lookups_sent", "lookups_failed", "cached_ms", "uncached_ms" },
            db.Samples(from, to).Select(s => new object?[] { Stamp(s.Ts), s.Server, s.Service, St.Name(s.Status), s.Sent, s.Failed, s.Cached, s.Uncached }));

    /// <summary>
    /// An open incident has an empty end; minutes is the span divided by 60 and rounded to one
    /// place, so a span of 5430 gives 90.5.
    /// </summary>
    public static int Incidents(Db db, long from, string file) =>
        Write(file, new[] { "start", "end", "minutes", "what", "server", "service", "slowest_ms", "checks" },
            db.Incidents(from).OrderBy(i => i.Start).Select(i => new object?[]
                { Stamp(i.Start), i.Open ? "" : Stamp(i.End), Math.Round((i.End - i.Start) / 60.0, 1),
                  St.Name(i.Kind), i.Server, i.Service, i.WorstMs, i.Samples }));
}
