/*
 * Runs Recorder on its own thread, as App does, and checks what its rounds leave in the database
 * and the log. Each test first seeds settings, stored state or environment variables. Round then
 * polls the database until the awaited result appears and stops the thread. After that the test
 * checks samples, the live snapshot, incidents, alerts and recorded changes.
 */
using Signpost.Core;
using Xunit;

namespace Signpost.Tests;

/// <summary>The history check, run on its own thread as App starts it.</summary>
public class RecorderTests : Harness
{
    /// <summary>
    /// A 5-second interval and a fake server at the dnsmasq address give each test a working DNS by
    /// default.
    /// </summary>
    public RecorderTests()
    {
        Environment.SetEnvironmentVariable("SIGNPOST_INTERVAL_SEC", "5");
        Environment.SetEnvironmentVariable("SIGNPOST_FAKE_SERVER", Dns);
    }

    /// <summary>
    /// The variables are process-wide, so they are cleared here before the next test builds its
    /// own.
    /// </summary>
    public override void Dispose()
    {
        foreach (var name in new[] { "SIGNPOST_INTERVAL_SEC", "SIGNPOST_FAKE_SERVER", "SIGNPOST_DEV_EXPIRED" })
            Environment.SetEnvironmentVariable(name, null);
        base.Dispose();
    }

    /// <summary>Runs the check until done says the round it waits for has happened, then stops it.</summary>
    static void Round(Func<Db, bool> done)
    {
        var recorder = new Recorder();
        using var stop = new CancellationTokenSource();
        var thread = new Thread(() => recorder.Run(stop.Token));
        thread.Start();
        using var db = new Db();
        // Polls every 100 ms for up to 20 seconds; if done never holds, the loop just ends at the
        // deadline and the test's asserts then fail.
        for (var until = DateTime.UtcNow.AddSeconds(20); !done(db) && DateTime.UtcNow < until;) Thread.Sleep(100);
        // Cancelling and then joining ensures the recorder has stopped before the test reads
        // results or Dispose deletes the folder.
        stop.Cancel();
        thread.Join();
    }

    static Snapshot? Live(Db db) => db.GetState<Snapshot>("live");

    [Fact]
    public void ARoundRecordsTheDnsInUse()
    {
        Custom(Dns);

        Round(db => Live(db) is { LastCheck: > 0 });

        using var db = new Db();
        var live = Live(db)!;
        Assert.Equal(St.Ok, live.Status);
        Assert.Equal("Local", live.Service);
        // The range is wide enough to take every sample, and exactly one round is expected.
        var sample = Assert.Single(db.Samples(0, long.MaxValue / 2));
        Assert.Equal((St.Ok, "Local", Dns, 4, 0), (sample.Status, sample.Service, sample.Server, sample.Sent, sample.Failed));
        Assert.False(double.IsNaN(sample.Cached));
        Assert.False(double.IsNaN(sample.Uncached));
    }

    [Fact]
    public void AFailingDnsOpensAnIncidentAndAlertsUntilAGoodRound()
    {
        // With TroubleMin at 0, the test expects the first failing round to open an incident.
        using (var db = new Db()) db.SaveSettings(new Settings { TroubleMin = 0 });
        // Nothing listens at Silent, so every query in the round fails.
        Environment.SetEnvironmentVariable("SIGNPOST_FAKE_SERVER", Silent);

        Round(db => db.OpenIncident() != null);

        using var check = new Db();
        Assert.Equal(St.Fail, check.LastSample()!.Status);
        Assert.Equal(St.Fail, check.OpenIncident()!.Kind);
        Assert.Equal("trouble", Assert.Single(check.TakeUnshownAlerts()).Key);

        Environment.SetEnvironmentVariable("SIGNPOST_FAKE_SERVER", Dns);
        // A good round against dnsmasq closes the incident, which stays in the incident list.
        Round(db => db.OpenIncident() == null);
        Assert.Null(check.OpenIncident());
        Assert.Single(check.Incidents(0));
    }

    [Fact]
    public void ACachedTimeAboveTheLimitIsSlow()
    {
        // With a limit of 0 ms, any measured cached time counts as slow.
        using (var db = new Db()) db.SaveSettings(new Settings { SlowMs = 0 });

        Round(db => db.LastSample() != null);

        using var check = new Db();
        Assert.Equal(St.Slow, check.LastSample()!.Status);
        Assert.Equal(St.Slow, check.OpenIncident()!.Kind);
    }

    [Fact]
    public void ALapsedLicenceStopsTheChecks()
    {
        // With the licence lapsed, the recorder publishes a "stopped" status and records no
        // sample.
        Environment.SetEnvironmentVariable("SIGNPOST_DEV_EXPIRED", "1");

        Round(db => Live(db) != null);

        using var db = new Db();
        Assert.Equal("stopped", Live(db)!.Status);
        Assert.Null(db.LastSample());
    }

    [Fact]
    public void AChangeMadeOutsideSignpostIsLoggedAndAlerted()
    {
        // Seeds the known state with the active adapter's real details but Silent as its effective
        // DNS. The next round then sees a difference it did not make and records it as an outside
        // change.
        var active = Adapters.Active()!;
        using (var db = new Db())
            db.SetState("known", new Recorder.Known
            {
                Adapters = { [active.Id] = new Recorder.KnownAdapter { Name = active.Name, Gateway = active.Gateway, Config = active.Config, Effective = [Silent] } }
            });

        Round(db => db.Changes().Count > 0);

        using var check = new Db();
        var change = Assert.Single(check.Changes());
        Assert.False(change.BySignpost);
        Assert.Contains(Silent, change.Was);
        Assert.Contains("changed outside Signpost", Logged);
        Assert.Equal("change", Assert.Single(check.TakeUnshownAlerts()).Key);
    }
}
