using System.Net;
using Signpost.Core;
using Xunit;

namespace Signpost.Tests;

public class StoreTests : Harness
{
    [Fact]
    public void CustomServicesFollowTheBuiltInOnesAndTheOneInUseIsMarked()
    {
        using var db = new Db();
        var active = Adapters.Active()!;
        string key = Custom(Dns);
        long id = db.Custom().Single().CustomId;

        var all = Catalog.All(db, null);
        // Custom services come straight after the built-in ones, so the first custom one sits at
        // index BuiltIn.Length.
        Assert.Equal(Catalog.BuiltIn.Length, all.FindIndex(s => s.Key == key));

        // Pointing the custom service at the adapter's effective address makes it the service in
        // use.
        db.SaveCustom(id, "Router", [active.Effective4.First()], [], "");
        var marked = Catalog.All(db, active);
        Assert.Equal(("Router", true), marked.Where(s => s.InUse).Select(s => (s.Name, s.CustomId == id)).Single());

        db.DeleteCustom(id);
        var current = Catalog.All(db, active);
        Assert.DoesNotContain(current, s => s.Key == key);
        // With no listed service matching, a Current entry comes first and carries the adapter's
        // effective IPv4 addresses.
        Assert.Equal((Cat.Current, true), (current[0].Key, current[0].InUse));
        Assert.Equal(active.Effective4.ToList(), current[0].V4);
    }

    [Fact]
    public void ProfilesAndOriginalsAreKept()
    {
        using var db = new Db();
        var config = new DnsConfig { V4 = [Dns], Doh = [new DohEntry { Address = Dns, Template = "https://dns.example/dns-query" }] };
        db.SaveProfile(new Profile { Name = "Home", ServiceKey = "custom:1", ServiceName = "Local", Config = config, Adapters = ["v0"], Encrypted = true });

        var saved = Assert.Single(db.Profiles());
        Assert.Equal(("Home", "custom:1", "Local", true), (saved.Name, saved.ServiceKey, saved.ServiceName, saved.Encrypted));
        Assert.True(saved.Config.Same(config));
        Assert.Equal("https://dns.example/dns-query", Assert.Single(saved.Config.Doh).Template);
        Assert.Equal(["v0"], saved.Adapters);
        db.DeleteProfile(saved.Id);
        Assert.Empty(db.Profiles());

        var adapter = new AdapterInfo { Id = "v0", Name = "v0", Config = new DnsConfig() };
        // KeepOriginal returns true only the first time for an adapter.
        Assert.True(db.KeepOriginal(adapter, 1));
        adapter.Config = config;
        // A later call with a different config and time does not replace the stored original,
        // which stays Automatic at time 1.
        Assert.False(db.KeepOriginal(adapter, 2));
        var original = Assert.Single(db.Originals());
        Assert.Equal((1L, "Automatic"), (original.Ts, DnsConfig.Describe(original.Config.V4)));
    }

    [Fact]
    public void IncidentsExportWithCellsMadeSafe()
    {
        using var db = new Db();
        // Cells starting with = or @ get a leading quote, while "-5" is written unchanged.
        db.StartIncident(new Incident { Start = 1000, Kind = St.Slow, Server = "-5", Service = "=SUM(A1)", WorstMs = 420 });
        db.StartIncident(new Incident { Start = 2000, Kind = St.Fail, Server = "@x", Service = "say \"hi\",\nthen" });
        string file = Path.Combine(Dir, "incidents.csv");

        // Returns how many incidents were written.
        Assert.Equal(2, Export.Incidents(db, 0, file));

        var text = File.ReadAllText(file);
        Assert.StartsWith("start,end,minutes,what,server,service,slowest_ms,checks", text);
        Assert.Contains(",0,Very slow,-5,'=SUM(A1),420,1", text);
        // Quotes inside a cell are doubled, and a cell holding a comma or newline is wrapped in
        // quotes. Neither incident was ended, so minutes is 0.
        Assert.Contains(",0,Not answering,'@x,\"say \"\"hi\"\",\nthen\",,1", text);
    }
}

public class MeasuringTests : Harness
{
    /// <summary>
    /// A custom service with one IPv4 address, keyed by that address.
    /// </summary>
    static Service Local(string address) => new() { Key = "custom:" + address, Name = address, Category = Cat.Custom, V4 = [address] };

    [Fact]
    public void LookupShowsRecordsAndMissingNames()
    {
        var dns = IPAddress.Parse(Dns);

        Assert.Equal("198.51.100.1", Assert.Single(DnsWire.Ask(dns, "google.com", Rr.A).Answers).Data);
        Assert.Equal("2001:db8::1", Assert.Single(DnsWire.Ask(dns, "google.com", Rr.AAAA).Answers).Data);
        var missing = DnsWire.Ask(dns, "no-such-name.example", Rr.A);
        // A "No such name" reply still counts as answered.
        Assert.Equal(("No such name", DnsWire.NxDomain, true), (missing.RcodeName, missing.Rcode, missing.Answered));
        Assert.True(DnsWire.Ask(dns, ".", Rr.NS).Arrived);
        Assert.False(DnsWire.Ask(IPAddress.Parse(Silent), "google.com", Rr.A).Arrived);
    }

    [Fact]
    public void TryParseTakesOnlyTheReplyToItsOwnQuestion()
    {
        // Turns a built query into a reply by setting the top bit of the flags byte, the DNS
        // response bit. With flags 0 it stays a question, and TryParse refuses it.
        byte[] Reply(int flags = 0x80)
        {
            var b = DnsWire.Build("google.com", Rr.A, 0x1234, false);
            b[2] |= (byte)flags;
            return b;
        }
        bool Parse(byte[] b, ushort id = 0x1234, string name = "google.com") => DnsWire.TryParse(b, b.Length, id, name, Rr.A, new DnsReply());

        Assert.True(Parse(Reply()));
        Assert.False(Parse(Reply(), id: 0x4321));
        Assert.False(Parse(Reply(), name: "example.com"));
        Assert.False(Parse(Reply(flags: 0)));
        byte[] loop = [0x12, 0x34, 0x80, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0xC0, 12, 0, 1, 0, 1];
        Assert.False(Parse(loop));
    }

    [Fact]
    public void RunReportsEveryStepAndStopsWhenCancelled()
    {
        var steps = new List<Bench.Progress>();
        var full = Assert.Single(Bench.Run([Local(Dns)], steps.Add));
        Assert.Equal(steps[^1].Total, steps[^1].Done);
        // Total counts every popular name once per cached pass plus once more, then the uncached
        // lookups and the check steps. Done reaches it when the run is not cut short.
        Assert.Equal(Bench.Popular.Length * (Bench.CachedPasses + 1) + Bench.UncachedCount + Bench.CheckSteps, steps[^1].Total);
        Assert.Equal((full.Sent, 1, 0), (full.Answered, full.Rank, full.Fake));

        using var stop = new CancellationTokenSource();
        // Stopped once both have been asked the first question.
        var cut = Bench.Run([Local(Dns), Local(Silent)], p => { if (p.Done == 2) stop.Cancel(); }, stop.Token);
        // Each service sent exactly one lookup before the stop.
        Assert.Equal([1, 1], cut.Select(r => r.Sent));
        // A service that answered is not marked dead, even though the run was cut short.
        Assert.False(cut.Single(r => r.Address == Dns).Dead);
    }
}

public class AdviceTests
{
    /// <summary>
    /// Cached and uncached medians are both set to ms, out of 100 lookups sent.
    /// </summary>
    static Result R(string name, double ms, string category = Cat.Standard, int answered = 100, int fake = 0, bool inUse = false) => new()
    {
        Key = name, Name = name, Category = category, CachedMed = ms, UncachedMed = ms, Sent = 100, Answered = answered, Fake = fake, InUse = inUse,
    };

    [Fact]
    public void NothingIsRecommendedWhenNoServiceAnswered()
    {
        var advice = Bench.Recommend([R("a", double.NaN, answered: 0)]);
        Assert.Equal((null, "No service answered"), (advice.Pick, advice.Headline));
    }

    [Fact]
    public void FilteringAndMadeUpAnswersAreNeverThePick()
    {
        // filter is in the malware category and liar gave one made-up answer, so the slowest
        // service wins.
        var advice = Bench.Recommend([R("filter", 5, Cat.Malware), R("liar", 6, fake: 1), R("plain", 30)]);
        Assert.Equal("Switch to plain", advice.Headline);
        Assert.Contains("the fastest filtering service was filter", advice.Extra);
    }

    [Fact]
    public void ACurrentDnsCloseBehindThePickIsAboutAsFast()
    {
        Assert.Equal("Your current DNS is about as fast", Bench.Recommend([R("fast", 20), R("mine", 29, inUse: true)]).Headline);
        // Against a 20 ms pick, the cutoff lies between 29 and 31 ms.
        Assert.Equal("Switch to fast", Bench.Recommend([R("fast", 20), R("mine", 31, inUse: true)]).Headline);
    }

    [Fact]
    public void RankPutsUnreliableServicesBelow()
    {
        // 94 of 100 answered puts the fastest service last. The others are ordered by speed.
        var results = new List<Result> { R("quick but lossy", 5, answered: 94), R("slow", 50), R("quicker", 40) };
        Bench.Rank(results);
        Assert.Equal(["quicker", "slow", "quick but lossy"], results.Select(r => r.Name));
    }
}
