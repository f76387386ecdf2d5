/*
 * Measures how fast and how dependably each DNS service answers from this PC, checks a few
 * behaviours of each, and turns the numbers into a ranking and a recommendation. Run drives one
 * lane per service through ordered rounds: an untimed warm-up, the timed cached passes, the
 * uncached lookups, and then checks for made-up answers, DNSSEC and DNS-over-HTTPS. Each round
 * asks several lanes at once and reports progress after every lane. The gathered times become
 * Result records, which Rank orders and Recommend reads to choose a service and explain why.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Signpost.Core;

/// <summary>The speed test itself.</summary>
public static class Bench
{
    /// <summary>Timed passes over the popular names after the warm-up pass; these are the cached lookups.</summary>
    public const int CachedPasses = 2;

    /// <summary>Random names under several parent domains, asked once each, so the answer cannot already be cached.</summary>
    public const int UncachedCount = 24;

    /// <summary>
    /// Counts the questions asked per service; with the 12 popular names this is 12 × 3 + 24 + 5 =
    /// 65, the five being two made-up names, two DNSSEC names and one DNS-over-HTTPS question, not
    /// counting retries.
    /// </summary>
    public static int QueriesPerService => (Popular.Length * (CachedPasses + 1)) + UncachedCount + 5;

    /// <summary>
    /// Each name is asked once per lane in the warm-up and again in every cached pass.
    /// </summary>
    public static readonly string[] Popular =
    {
        "google.com", "youtube.com", "facebook.com", "wikipedia.org", "amazon.com",
        "microsoft.com", "apple.com", "netflix.com", "instagram.com", "whatsapp.com",
        "linkedin.com", "github.com",
    };

    /// <summary>
    /// The uncached round cycles through these, so with 24 lookups and 8 parents each parent is
    /// used three times.
    /// </summary>
    public static readonly string[] Parents = { "google.com", "amazon.com", "facebook.com", "microsoft.com", "apple.com", "wikipedia.org", "netflix.com", "yahoo.com" };

    /// <summary>
    /// The three check rounds (made-up answers, DNSSEC, DNS-over-HTTPS), each counted as one
    /// progress step per lane.
    /// </summary>
    public const int CheckSteps = 3;
    /// <summary>How long to wait for each answer.</summary>
    public const int TimeoutMs = 1500;

    /// <summary>How many services are asked at once during a round.</summary>
    private const int AtOnce = 6;

    /// <summary>A service that has not answered any of this many questions in a row is left out for the rest of the run.</summary>
    private const int GiveUpAfter = 5;

    /// <summary>
    /// A validating service should refuse this name, while GoodSigned must still resolve, so a
    /// service that fails everything is not mistaken for a validating one.
    /// </summary>
    public const string BrokenSigned = "dnssec-failed.org";
    public const string GoodSigned = "internetsociety.org";

    /// <summary>Below this percentage of questions answered, a service is not recommended.</summary>
    private const double Reliable = 97;

    /// <summary>How far behind the pick, in milliseconds, the current DNS can be and still be called about as fast.</summary>
    private const int CloseMs = 10;

    public const string Caveat = "These results reflect this PC, on this network, right now. Another network, another time of day or another country can rank the same services differently, so run it again where and when it matters.";

    public sealed record Progress(int Done, int Total, string What);

    /// <summary>What to report from the numbers gathered: which service to pick and why.</summary>
    public sealed record Advice(Result? Pick, string Headline, string Why, string Extra);

    /// <summary>State kept for one service during a run.</summary>
    private sealed class Lane
    {
        public required Service Service;
        public required IPAddress Address;
        public int Sent, Answered, Streak;
        public bool GaveUp;
        public readonly List<double> Cached = new(), Uncached = new();
        /// <summary>
        /// The three check fields use -1 for not determined, 0 for no and 1 for yes; a lane that
        /// gave up skips the checks and keeps -1.
        /// </summary>
        public int Doh = -1;
        public int Dnssec = -1;
        public int Fake = -1;
    }

    /// <summary>
    /// Services whose primary address is not an IP literal get no lane and are left out of the
    /// results. If cancelled, the current round stops, and every later round stops at once, so
    /// whatever was already measured is still returned.
    /// </summary>
    public static List<Result> Run(IReadOnlyList<Service> services, Action<Progress>? report = null, CancellationToken stop = default)
    {
        int done = 0, total;
        var lanes = new List<Lane>();
        foreach (var s in services)
            if (Net.IsIp(s.Primary, out var ip)) lanes.Add(new Lane { Service = s, Address = ip });
        // Progress steps per lane: 12 × 3 + 24 + 3 = 63, one per round. A lane that gave up still
        // counts its steps, so Done always reaches Total.
        int perLane = Popular.Length * (CachedPasses + 1) + UncachedCount + CheckSteps;
        total = lanes.Count * perLane;

        var rng = new Random();
        // The counter is only advanced under the lock in Each, because lanes finish on different
        // threads.
        void Next(string what) => report?.Invoke(new Progress(++done, total, what));

        // Counts toward Sent and Answered, so warm-up questions affect reliability even though
        // their times are dropped.
        DnsReply Query(Lane lane, string name, bool dnssec = false)
        {
            var r = DnsWire.Udp(lane.Address, name, timeoutMs: TimeoutMs, dnssec: dnssec);
            lane.Sent++;
            if (r.Answered) { lane.Answered++; lane.Streak = 0; }
            // Unanswered questions after cancellation are not counted toward the streak, so
            // stopping a run does not mark lanes as given up.
            if (stop.IsCancellationRequested) return r;
            // Because Answered is never reset, a lane is dropped only when its first five
            // questions all go unanswered; after any single answer it is never dropped.
            if (lane.Answered == 0 && ++lane.Streak >= GiveUpAfter) lane.GaveUp = true;
            return r;
        }

        // Asked once more if no reply arrived.
        DnsReply Checked(Lane lane, string name, bool dnssec = false, int timeoutMs = TimeoutMs)
        {
            var r = DnsWire.Udp(lane.Address, name, timeoutMs: timeoutMs, dnssec: dnssec);
            if (!r.Arrived && !stop.IsCancellationRequested)
                return DnsWire.Udp(lane.Address, name, timeoutMs: timeoutMs, dnssec: dnssec);
            return r;
        }

        void Each(string what, Action<Lane> ask)
        {
            // A new random order each round, so no service is always asked first or last.
            var order = lanes.OrderBy(_ => rng.Next()).ToList();
            try
            {
                // A lane appears once per round, so only one thread changes its counters at a
                // time.
                Parallel.ForEach(order,
                    new ParallelOptions { MaxDegreeOfParallelism = AtOnce, CancellationToken = stop }, lane =>
                    {
                        if (!lane.GaveUp) ask(lane);
                        lock (lanes) Next(what);
                    });
            }
            catch (OperationCanceledException) { }
        }

        // Warm-up pass, not timed.
        foreach (var name in Popular) Each("Warming up", lane => Query(lane, name));

        for (int pass = 0; pass < CachedPasses; pass++)
            foreach (var name in Popular)
                Each("Cached lookups", lane =>
                {
                    var r = Query(lane, name);
                    if (r.Answered) lane.Cached.Add(r.Ms);
                });

        // Each name gets a fresh 12-character random label and goes to a service once, so the
        // service cannot answer from its cache.
        for (int i = 0; i < UncachedCount; i++)
        {
            string parent = Parents[i % Parents.Length];
            Each("Uncached lookups", lane =>
            {
                var r = Query(lane, DnsWire.RandomLabel(12) + "." + parent);
                if (r.Answered) lane.Uncached.Add(r.Ms);
            });
        }

        // Two random 18-character names that should not exist: a NoError reply carrying A or CNAME
        // records marks the service as inventing answers. Only two NXDOMAIN replies clear it, and
        // anything else (timeouts, other codes) leaves the result undetermined.
        Each("Checking for made-up answers", lane =>
        {
            static bool Real(DnsReply r) => r.Arrived && r.Rcode == DnsWire.NoError &&
                r.Answers.Any(x => x.Type is Rr.A or Rr.CNAME);
            var nx1 = Checked(lane, DnsWire.RandomLabel(18) + ".com");
            var nx2 = Checked(lane, DnsWire.RandomLabel(18) + ".org");
            if (Real(nx1) || Real(nx2)) lane.Fake = 1;
            else if (nx1.Arrived && nx1.Rcode == DnsWire.NxDomain && nx2.Arrived && nx2.Rcode == DnsWire.NxDomain)
                lane.Fake = 0;
        });

        // A validating service refuses the deliberately broken name with SERVFAIL.
        Each("Checking DNSSEC", lane =>
        {
            // Five-second waits, because a validating service may need longer to walk the
            // signature chain.
            var broken = Checked(lane, BrokenSigned, true, 5000);
            var good = Checked(lane, GoodSigned, true, 5000);
            // Serving answers for the broken name means no validation; any other outcome stays
            // undetermined.
            if (broken.Arrived && broken.Rcode == DnsWire.ServFail && good.Answered) lane.Dnssec = 1;
            else if (broken.Arrived && broken.Rcode == DnsWire.NoError && broken.Answers.Count > 0) lane.Dnssec = 0;
        });

        Each("Checking DNS-over-HTTPS", lane => lane.Doh =
            DohAnswers(lane.Service, lane.Address) ? 1 : 0);

        // A lane with no timed answers gets NaN for its medians, 95th percentiles and averages.
        var results = lanes.Select(l => new Result
        {
            Key = l.Service.Key,
            Name = l.Service.Name,
            Category = l.Service.Category,
            Address = l.Address.ToString(),
            InUse = l.Service.InUse,

            CachedMed = Percentile(l.Cached, 50),
            CachedP95 = Percentile(l.Cached, 95),
            CachedAvg = Average(l.Cached),
            UncachedMed = Percentile(l.Uncached, 50),
            UncachedP95 = Percentile(l.Uncached, 95),
            UncachedAvg = Average(l.Uncached),
            Sent = l.Sent,
            Answered = l.Answered,
            Doh = l.Doh,
            Dnssec = l.Dnssec,
            Fake = l.Fake,
        }).ToList();
        Rank(results);
        return results;
    }
    /// <summary>
    /// For 50 the even-count median averages the two middle values. Any other p uses nearest rank:
    /// with 24 values and p = 95, ceil(22.8) − 1 = 22 picks the 23rd smallest. Returns NaN for an
    /// empty list.
    /// </summary>
    public static double Percentile(List<double> values, double p)
    {
        if (values.Count == 0) return double.NaN;
        var sorted = values.OrderBy(v => v).ToList();
        if (p == 50) return sorted.Count % 2 == 1 ? sorted[sorted.Count / 2] : (sorted[sorted.Count / 2 - 1] + sorted[sorted.Count / 2]) / 2;
        return sorted[Math.Clamp((int)Math.Ceiling(p / 100 * sorted.Count) - 1, 0, sorted.Count - 1)];
    }

    private static double Average(List<double> values) => values.Count == 0 ? double.NaN : values.Average();

    public static void Rank(List<Result> results)
    {
        // Tier 0 means alive, scored and at least 95% answered; tier 1 is scored but less
        // reliable; tier 2 is dead or unscored.
        int Tier(Result r) => r.Dead || double.IsNaN(r.Score) ? 2 : r.Reliability >= 95 ? 0 : 1;
        // Tier 0 is ordered by score, the other tiers by reliability from highest down. Ties then
        // go by score, with NaN scores last.
        var ordered = results.OrderBy(Tier)
            .ThenBy(r => Tier(r) == 0 ? r.Score : -r.Reliability)
            .ThenBy(r => double.IsNaN(r.Score) ? double.MaxValue : r.Score).ToList();
        for (int i = 0; i < ordered.Count; i++) ordered[i].Rank = i + 1;
        results.Sort((a, b) => a.Rank.CompareTo(b.Rank));
    }

    /// <summary>Works out which service to recommend and why.</summary>
    public static Advice Recommend(IReadOnlyList<Result> results)
    {
        static bool Good(Result r) => !r.Dead && !double.IsNaN(r.Score);
        var good = results.Where(Good).ToList();
        if (good.Count == 0)
            return new Advice(null, "No service answered",
                "None of the services answered a single question. The PC may be offline, or something on the network is blocking DNS to outside servers.", "");

        // Filtering services and any service caught making up answers are never the pick.
        var plain = good.Where(r => !Cat.Filters(r.Category) && r.Fake != 1).ToList();
        double bestReliability = plain.Count > 0 ? plain.Max(r => r.Reliability) : 0;
        // If no plain service reaches 97%, the bar drops to the best reliability seen, so the most
        // reliable ones can still be picked. This list is empty only when no plain service exists.
        var top = plain.Where(r => r.Reliability >= Math.Min(Reliable, bestReliability)).ToList();
        if (top.Count == 0)
            return new Advice(null, "Nothing to recommend", "Every plain service that answered either dropped questions or made up answers.", "");
        Result pick = top.MinBy(r => r.Score)!;
        Result? current = results.FirstOrDefault(r => r.InUse);

        var reasons = new List<string>();
        // Compared against every live service, filtering ones included, within 0.005 ms so equal
        // times still count as fastest.
        bool fastestCached = pick.CachedMed <= good.Min(r => r.CachedMed) + 0.005;
        bool fastestUncached = pick.UncachedMed <= good.Min(r => r.UncachedMed) + 0.005;
        if (fastestCached && fastestUncached) reasons.Add("fastest cached and uncached");
        else if (fastestUncached) reasons.Add("fastest uncached");
        else if (fastestCached) reasons.Add("fastest cached");
        else reasons.Add("best cached and uncached times taken together");
        reasons.Add($"{pick.Reliability:0.#}% answered");
        if (pick.Dnssec == 1) reasons.Add("checks DNSSEC");
        string summary = $"{pick.Name}: {string.Join(", ", reasons)}.";

        string why = summary + $" Cached {Fmt.Ms(pick.CachedMed)}, uncached {Fmt.Ms(pick.UncachedMed)} (middle values), slowest 5% at {Fmt.Ms(pick.UncachedP95)}.";
        string action;
        if (current is not null && current.Key == pick.Key) action = "Stay on " + pick.Name;
        else if (current is not null && !current.Dead && current.Fake != 1 && current.Reliability >= Reliable && !double.IsNaN(current.Score) && current.Score - pick.Score < CloseMs)
        {
            action = "Your current DNS is about as fast";
            why = $"The fastest was {pick.Name} ({Fmt.Ms(pick.Score)} overall), but your current DNS is less than {CloseMs} ms behind it ({Fmt.Ms(current.Score)}) and answered {current.Reliability:0.#}% of the questions. Switching would make no difference you could notice. " + why;
        }
        else action = "Switch to " + pick.Name;

        var notes = new List<string>();
        // Notes about the current DNS are only added when it is not the pick.
        if (current is not null && current.Key != pick.Key)
        {
            if (current.Dead) notes.Add("Your current DNS did not answer at all during this run.");
            else
            {
                if (current.Fake == 1) notes.Add("Your current DNS makes up answers for names that do not exist, which is how some providers put adverts in place of error pages.");
                if (current.Reliability < Reliable) notes.Add($"Your current DNS answered only {current.Reliability:0.#}% of the questions.");
            }
        }
        // Offered separately, as the fastest filtering service that passes the same reliability
        // and made-up-answer tests as the pick.
        var around = good.Where(r => Cat.Filters(r.Category) && r.Reliability >= Reliable && r.Fake != 1)
            .MinBy(r => r.Score);
        if (around is not null) notes.Add($"If you want filtering, the fastest filtering service was {around.Name} ({Cat.Name(around.Category).ToLowerInvariant()}; cached {Fmt.Ms(around.CachedMed)}, uncached {Fmt.Ms(around.UncachedMed)}).");
        return new Advice(pick, action, why, string.Join(" ", notes));
    }

    /// <summary>True if the service answers a DNS-over-HTTPS question.</summary>
    public static bool DohAnswers(Service s, IPAddress address)
    {
        // Without a DNS-over-HTTPS URL of its own, the service's address is tried at the
        // /dns-query path, with IPv6 addresses in brackets.
        string url = s.Doh != "" ? DnsWire.DohUrl(s.Doh)
            : $"https://{(address.AddressFamily == AddressFamily.InterNetworkV6 ? $"[{address}]" : address.ToString())}/dns-query";
        // Waits for the asynchronous query to finish, and treats any exception as no answer.
        try { return DnsWire.Doh(url, address, "example.com", Rr.A, 4000).GetAwaiter().GetResult().Answered; }
        catch { return false; }
    }
}
