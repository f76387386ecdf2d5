/*
 * Main runs one headless command chosen by command-line flags, or opens the WPF window when none
 * of them match. Flags are checked in a fixed order, and the first match runs its job and returns
 * its exit code. Exit codes are 0 for success, 1 for failure, Locked (2) when a licence-gated
 * command runs without full features or when --licence finds them off, and 3 when --switch reports
 * its change as rolled back. Commands that need the database open a Db for the length of the
 * command and dispose it through using.
 */
using System.IO;
using System.Net;
using System.Text.Json;
using Mint.Client;
using Signpost.Core;
using Signpost.Ui;

namespace Signpost;

public static class Program
{
    /// <summary>
    /// Exit code used when Licensing.Full is false: by every licence-gated command, and by
    /// --licence to report the state.
    /// </summary>
    const int Locked = 2;

    /// <summary>
    /// Returns the argument after the first occurrence of flag, or null if the flag is absent or is
    /// the last argument; ["--bench","out.json"] gives "out.json", ["--bench"] gives null.
    /// </summary>
    static string? Arg(string[] args, string flag)
    {
        int at = Array.IndexOf(args, flag);
        if (at < 0 || at + 1 >= args.Length) return null;
        return args[at + 1];
    }

    /// <summary>
    /// A WPF window needs the main thread to be single-threaded apartment.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        var helper = Arg(args, "--helper");
        // --helper is checked before every other flag, so it wins when combined with any of them.
        if (helper != null) return Switcher.Helper(helper);

        // Restore has no licence check, so a locked install can still put its DNS settings back.
        if (args.Contains("--restore"))
        {
            using var db = new Db();
            // The async job is waited on synchronously because Main returns an int exit code.
            JobResult done = Switcher.Restore(db).GetAwaiter().GetResult();
            Log.Write("Restore: " + done.Message);
            return done.Ok ? 0 : 1;
        }
        var activate = Arg(args, "--activate");
        if (activate != null)
        {
            ActivationResult done = Licensing.Client.ActivateAsync(activate).GetAwaiter().GetResult();
            Log.Write("Activate: " + (done.Success ? "ok" : done.Error) + " - " + done.Message);
            return done.Success ? 0 : 1;
        }
        if (args.Contains("--licence"))
        {
            LicenceStatus status = Licensing.Status;
            Log.Write($"Licence: {Licensing.ShortLabel(status)} | full features: {Licensing.Full} | {status.Message}");
            return Licensing.Full ? 0 : Locked;
        }
        if (args.Contains("--deactivate"))
        {
            bool done = Licensing.Client.DeactivateAsync().GetAwaiter().GetResult();
            Log.Write("Deactivate: " + (done ? "ok" : "the licence server could not be reached"));
            return done ? 0 : 1;
        }

        var bench = Arg(args, "--bench");
        if (bench != null)
        {
            if (!Licensing.Full) return Locked;
            using var db = new Db();
            AdapterInfo adapter = Adapters.Active();
            var services = Catalog.All(db, adapter);
            var only = Arg(args, "--only");
            // Keeps services whose Key is in the comma list, plus any service in use, so "--only
            // a,b" benchmarks a, b and the current one.
            if (only != null) services = services.Where(s => only.Split(',').Contains(s.Key) || s.InUse).ToList();
            var scores = Bench.Run(services);
            // Without an active adapter the run is saved with empty adapter name and gateway.
            if (args.Contains("--record")) db.SaveRun(Fmt.Now, adapter?.Name ?? "", adapter?.Gateway ?? "", false, scores);
            Bench.Advice advice = Bench.Recommend(scores);
            // The --bench value is the output path, and the advice and scores are written there as
            // JSON.
            File.WriteAllText(bench, JsonSerializer.Serialize(new
            {
                qps = Bench.QueriesPerService,
                headline = advice.Headline,
                why = advice.Why,
                extra = advice.Extra,
                results = scores,
            }, Json.Options));
            return 0;
        }
        // --time needs four following values: IP address, host name, query count and output path,
        // hence timeAt + 4 < args.Length.
        var timeAt = Array.IndexOf(args, "--time");
        if (timeAt >= 0 && timeAt + 4 < args.Length)
        {
            if (!Licensing.Full) return Locked;
            var ip = IPAddress.Parse(args[timeAt + 1]);
            string name = args[timeAt + 2];
            int count = int.Parse(args[timeAt + 3]);
            // Queries run one after another with a 2000 ms timeout; unanswered ones become NaN and
            // are left out of the median.
            var values = Enumerable.Range(0, count)
                .Select(i => DnsWire.Udp(ip, name, timeoutMs: 2000))
                .Select(r => r.Answered ? Math.Round(r.Ms, 2) : double.NaN)
                .ToList();
            File.WriteAllText(args[timeAt + 4], JsonSerializer.Serialize(new
            {
                name = args[timeAt + 1],
                host = name,
                values,
                median = Bench.Percentile(values.Where(v => !double.IsNaN(v)).ToList(), 50),
            }, Json.Options));
            return 0;
        }
        var wanted = Arg(args, "--switch");
        if (wanted != null)
        {
            if (!Licensing.Full) return Locked;
            using var db = new Db();
            AdapterInfo adapter = Adapters.Active();
            // "auto" means automatic DNS: with no service keyed "auto", choice stays null and an
            // empty DnsConfig is applied.
            Service choice = Catalog.All(db, adapter).FirstOrDefault(s => s.Key == wanted);
            // Fails with no active adapter, or with an unknown key other than "auto".
            if (adapter == null || (choice == null && wanted != "auto"))
            {
                Log.Write("Switch: no active adapter, or no service called \"" + wanted + "\".");
                return 1;
            }
            var config = choice != null ? new DnsConfig { V4 = choice.V4, V6 = choice.V6 } : new DnsConfig();
            JobResult done = Switcher.Apply(db, [adapter], config, choice?.Name ?? "Automatic").GetAwaiter().GetResult();
            Log.Write("Switch to " + (choice?.Name ?? "Automatic") + ": " + done.Message);
            // 0 when applied, 3 when the switch was rolled back, 1 for any other failure.
            return done.Ok ? 0 : done.RolledBack ? 3 : 1;
        }
        var exportDir = Arg(args, "--export");
        if (exportDir != null)
        {
            if (!Licensing.Full) return Locked;
            Directory.CreateDirectory(exportDir);
            using var db = new Db();
            int b = Export.Benchmarks(db, null, Path.Combine(exportDir, "signpost-benchmarks.csv"));
            // Passes 0 and long.MaxValue / 2 as the range bounds, spanning the whole recorded
            // history.
            int h = Export.History(db, 0L, long.MaxValue / 2, Path.Combine(exportDir, "signpost-history.csv"));
            Log.Write($"Export: {b} benchmark rows and {h} history rows to {exportDir}.");
            return 0;
        }

        // No command flag matched, so the graphical app starts.
        return Window();
    }

    /// <summary>
    /// Builds the App, loads its components, and blocks in Run until the app exits; Run's value
    /// becomes the exit code.
    /// </summary>
    static int Window()
    {
        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }
}
