using System.Text.Json;
using Signpost.Core;
using Xunit;

namespace Signpost.Tests;

public class CommandLineTests : Harness
{
    /// <summary>
    /// Parses the whole file and returns its root element for the property checks below.
    /// </summary>
    static JsonElement Read(string file) => JsonDocument.Parse(File.ReadAllText(file)).RootElement;

    [Fact]
    public void BenchRanksTheChosenServiceAndKeepsTheCurrentDns()
    {
        string key = Custom(Dns);
        string file = Path.Combine(Dir, "bench.json");

        // The current DNS is benchmarked alongside the one service --only names, and --record
        // stores the run in the database checked at the end.
        Assert.Equal(0, Program.Main(["--bench", file, "--only", key, "--record"]));

        var json = Read(file);
        Assert.Equal(Bench.QueriesPerService, json.GetProperty("qps").GetInt32());
        Assert.Equal("Switch to Local", json.GetProperty("headline").GetString());
        Assert.StartsWith("Local: ", json.GetProperty("why").GetString());
        // The current DNS answered nothing, so the extra note reports it.
        Assert.Contains("did not answer at all", json.GetProperty("extra").GetString());
        var results = json.GetProperty("results").EnumerateArray().ToList();
        // The chosen service comes first and the current DNS last.
        Assert.Equal([key, Cat.Current], results.Select(r => r.GetProperty("Key").GetString()));
        Assert.Equal(results[0].GetProperty("Sent").GetInt32(), results[0].GetProperty("Answered").GetInt32());
        Assert.Equal(0, results[0].GetProperty("Fake").GetInt32());
        Assert.True(results[1].GetProperty("InUse").GetBoolean());
        Assert.Equal(0, results[1].GetProperty("Answered").GetInt32());

        using var db = new Db();
        var run = Assert.Single(db.Runs());
        Assert.Equal("Local", run.Best);
        Assert.Equal(2, db.Results(run.Id).Count);
    }

    [Fact]
    public void TimeWritesEachLookupAndTheirMedian()
    {
        string answered = Path.Combine(Dir, "answered.json"), silent = Path.Combine(Dir, "silent.json");

        // Arguments after --time are the server, the name, the lookup count and the output file.
        Assert.Equal(0, Program.Main(["--time", Dns, "google.com", "3", answered]));
        Assert.Equal(0, Program.Main(["--time", Silent, "google.com", "2", silent]));

        var json = Read(answered);
        var values = json.GetProperty("values").EnumerateArray().Select(v => v.GetDouble()).ToList();
        Assert.Equal(3, values.Count);
        Assert.All(values, v => Assert.True(v > 0));
        Assert.Equal(Bench.Percentile(values, 50), json.GetProperty("median").GetDouble());
        // Unanswered lookups are written as the string "NaN", because a JSON number cannot hold
        // NaN.
        Assert.All(Read(silent).GetProperty("values").EnumerateArray(), v => Assert.Equal("NaN", v.GetString()));
    }

    [Fact]
    public void ExportWritesTheRecordedRunsAndHistory()
    {
        using (var db = new Db())
        {
            db.SaveRun(Fmt.Now, "v0", "192.0.2.1", false, [new Result { Key = "custom:1", Name = "Local", Rank = 1, Sent = 4, Answered = 4 }]);
            db.AddSample(new Sample { Ts = Fmt.Now, Server = Dns, Service = "Local", Sent = 4, Cached = 1.5 });
        }
        string dir = Path.Combine(Dir, "out");

        Assert.Equal(0, Program.Main(["--export", dir]));

        var runs = File.ReadAllLines(Path.Combine(dir, "signpost-benchmarks.csv"));
        Assert.StartsWith("run,run_time,adapter,rank,service", runs[0]);
        Assert.Contains(",v0,1,Local,", Assert.Single(runs.Skip(1)));
        var history = File.ReadAllLines(Path.Combine(dir, "signpost-history.csv"));
        Assert.Equal("time,server,service,status,lookups_sent,lookups_failed,cached_ms,uncached_ms", history[0]);
        // The sample set only Cached, so the uncached_ms cell is empty, failed lookups are 0 and
        // the status reads Working.
        Assert.EndsWith($",{Dns},Local,Working,4,0,1.5,", Assert.Single(history.Skip(1)));
    }

    [Fact]
    public void AnIncompleteTimeIsSkippedForTheNextMode()
    {
        string dir = Path.Combine(Dir, "out");

        // --time lacks its count and file, so it is skipped, --export still runs and the exit code
        // stays 0.
        Assert.Equal(0, Program.Main(["--export", dir, "--time", Dns, "google.com"]));

        Assert.True(File.Exists(Path.Combine(dir, "signpost-history.csv")));
    }
}

public class SwitchingTests : Harness
{
    [Fact]
    public void RestoreWithNothingStoredHasNothingToPutBack()
    {
        Assert.Equal(0, Program.Main(["--restore"]));
        Assert.Contains("Restore: Signpost has not changed any DNS settings, so there is nothing to put back.", Logged);
    }

    [Fact]
    public void SwitchToAKeyThatNamesNoServiceFails()
    {
        Assert.Equal(1, Program.Main(["--switch", "no-such-service"]));
        Assert.Contains("no service called \"no-such-service\"", Logged);
    }

    [Fact]
    public void TheHelperRefusesAFileOutsideAJobsFolder()
    {
        // The file sits in the test folder, not in a jobs folder.
        string file = Path.Combine(Dir, "x.job.json");
        File.WriteAllText(file, "{\"Op\":\"restore\"}");

        // Even a refused job gets a result written beside it, with ".result" added to its name.
        Assert.Equal(1, Program.Main(["--helper", file]));

        var result = JsonSerializer.Deserialize<JobResult>(File.ReadAllText(file + ".result"))!;
        Assert.False(result.Ok);
        Assert.Equal("The change could not be made: Not a Signpost job file.", result.Message);
    }
}
