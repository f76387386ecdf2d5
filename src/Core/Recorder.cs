using System.Net;
namespace Signpost.Core;

// The background part, in the installed build a Windows service and when run by hand a plain console process. Each round looks for DNS changes made
// outside Signpost, then measures the active DNS server and records the result; a failure in one round is logged and does not stop the next.
public sealed class Recorder
{
	readonly AutoResetEvent _wake = new(false);
	int _turn;

	public void Wake() => _wake.Set();

	public void Run(CancellationToken stop)
	{
		using var db = new Db();
		Log.Write("History check started (version " + Licensing.Version + ").");
		bool first = true;
		while (!stop.IsCancellationRequested)
		{
			// Used if loading settings throws, so a broken round still waits before retrying.
			int next = 300;  // seconds until the next check
			try
			{
				var s = db.LoadSettings();
				next = s.IntervalSec;
				// A person whose licence has lapsed keeps the database, so the dashboard still reads history, but the recorder stops checking.
				if (!Licensing.Full)
				{
					db.SetState("live", new Snapshot { Ts = Fmt.Now, Pid = Environment.ProcessId, Status = "stopped" });
					next = 30;  // so reactivation is noticed quickly
				}
				else
				{
					// Watch runs before Check so an outside change is logged before any slow
					// readings it causes.
					Watch(db, s, first);
					first = false;
					var status = Check(db, s);
					if (status is "fail" or "slow" or "offline") next = s.RetrySec;  // a bad reading is checked again sooner
				}
			}
			catch (Exception e)
			{
				Log.Write("History check: " + e);
			}
			// Wait for the next check, ending early if asked to stop or woken
			WaitHandle.WaitAny(new[] { stop.WaitHandle, _wake }, TimeSpan.FromSeconds(next));
		}
	}

	string Check(Db db, Settings cfg)
	{
		long ts = Fmt.Now;
		var ad = Adapters.Active();
		// An IPv4 server is preferred over any other when the adapter lists both.
		string address = Dev.FakeServer ?? (ad?.Effective4.FirstOrDefault() ?? ad?.Effective.FirstOrDefault() ?? "");
		var live = new Snapshot { Ts = ts, Pid = Environment.ProcessId, Adapter = ad?.Name ?? "", AdapterId = ad?.Id ?? "", Server = address, NextCheck = ts + cfg.IntervalSec };
		if (ad == null || !Net.IsIp(address, out var target)) { live.Status = "none"; db.SetState("live", live); return "none"; }
		string name = Catalog.NameOf(address, Catalog.All(db, ad));
		live.Service = name;
		var previously = db.GetState<Snapshot>("live");
		// The last finished reading is carried over so the dashboard keeps showing it while this
		// check runs.
		if (previously != null) { live.LastCheck = previously.LastCheck; live.LastMs = previously.LastMs; live.Status = previously.Status; }
		live.Checking = true;
		db.SetState("live", live);
		// Three lookups of popular names, rotating through the list, give a median for cached answers.
		var cachedSamples = new List<double>();
		double uncached = double.NaN;
		int sent = 0, failed = 0;
		for (int i = 0; i < 3; i++)
		{
			// Each lookup waits up to 2000 ms.
			var reply = DnsWire.Udp(target, Bench.Popular[_turn++ % Bench.Popular.Length], Rr.A, 2000, false);
			sent++; if (reply.Answered) cachedSamples.Add(reply.Ms); else failed++;
		}
		// A random name under a common parent, which the server cannot have cached.
		var probe = DnsWire.Udp(target, DnsWire.RandomLabel(12) + "." + Bench.Parents[_turn % Bench.Parents.Length], Rr.A, 2000, false);
		sent++; if (probe.Answered) uncached = probe.Ms; else failed++;
		// With no answered lookups the median is NaN, which never counts as slow.
		double cached = Bench.Percentile(cachedSamples, 50);
		// Three or more of the four lookups failing is a failure; otherwise a cached median above the slow threshold is slow.
		string status = failed >= 3 ? "fail" : !double.IsNaN(cached) && cached > cfg.SlowMs ? "slow" : "ok";
		// A failure is called "offline" when no other public server answers either, so the person is told the connection is down rather than to change DNS.
		if (status == "fail" && Dev.FakeServer == null && !new[] { "1.1.1.1", "8.8.8.8" }.Any(other => !other.Equals(address) && DnsWire.Udp(IPAddress.Parse(other), "example.com", Rr.A, 1500, false).Answered)) status = "offline";
		// Time is retaken because the lookups can take several seconds.
		ts = Fmt.Now;
		db.AddSample(new Sample { Ts = ts, Server = address, Service = name, Sent = sent, Failed = failed, Cached = cached, Uncached = uncached, Status = status });
		Track(db, cfg, ts, status, address, name, cached);
		live.Ts = ts;
		live.LastCheck = ts;
		live.LastMs = cached;
		live.Status = status;
		live.Checking = false;
		live.NextCheck = ts + (status is "fail" or "slow" or "offline" ? cfg.RetrySec : cfg.IntervalSec);
		db.SetState("live", live);
		return status;
	}

	static void Track(Db db, Settings cfg, long now, string status, string server, string service, double ms)
	{
		var open = db.OpenIncident();
		// A good reading closes any open incident; nothing else is recorded for it.
		if (status == "ok") { if (open != null) { open.Open = false; db.UpdateIncident(open); } return; }
		// A new server, or moving between offline and any other kind, closes the incident so each
		// one covers one cause.
		if (open != null && (open.Server != server || (open.Kind == "offline") != (status == "offline")))
		{
			open.Open = false; db.UpdateIncident(open); open = null;
		}
		if (open == null)
		{
			open = new Incident { Start = now, End = now, Open = true, Kind = status, Server = server, Service = service, WorstMs = ms, Samples = 1 };
			open.Id = db.StartIncident(open);
		}
		else
		{
			open.End = now; open.Samples++;
			if (status == "fail") open.Kind = "fail";  // a hard failure outranks a slow run
			if (!double.IsNaN(ms) && (double.IsNaN(open.WorstMs) || ms > open.WorstMs)) open.WorstMs = ms;
		}
		// Offline incidents never alert, since changing DNS would not help; Alerted is set even
		// when alerts are off, so turning them on later does not fire for an old incident.
		if (!open.Alerted && open.Kind != "offline" && now - open.Start >= cfg.TroubleMin * 60)
		{
			open.Alerted = true;
			if (cfg.TroubleOn)
			{
				string what = open.Kind == "fail" ? "has not been answering" : "has been very slow (up to " + Fmt.Ms(open.WorstMs) + ")";
				string how = Fmt.Span(now - open.Start);
				db.AddAlert(now, "trouble", open.Kind == "fail" ? "Your DNS is not answering" : "Your DNS is very slow", $"{service} {what} for {how}. {Suggestion(db, server)}", "Switch");
			}
		}
		db.UpdateIncident(open);
	}

	static string Suggestion(Db db, string currentServer)
	{
		long run = db.LatestRun();
		if (run == 0) return "Open Signpost and run a benchmark to find a faster service.";
		// The current server and any in-use entry are excluded so the advice always names
		// something different.
		var best = Bench.Recommend(db.Results(run).Where(r => r.Address != currentServer && !r.InUse).ToList()).Pick;
		return best == null ? "Open Signpost to choose another service."
			: $"Switch to {best.Name}? It was the fastest other service in your last benchmark ({Fmt.Ms(best.CachedMed)} cached, {best.Reliability:0.#}% answered).";
	}

	// Changes made outside Signpost are found by comparing each adapter's DNS settings with those last seen, adapter by adapter.
	// Settings Signpost itself applied are taken as the known state through AcceptCurrentSettings, so its own changes are never reported.
	public sealed class Known { public Dictionary<string, KnownAdapter> Adapters { get; set; } = new(); }
	public sealed class KnownAdapter
	{
		public string Name { get; set; } = "";
		public string Gateway { get; set; } = "";
		public DnsConfig Config { get; set; } = new();
		public List<string> Effective { get; set; } = new();
	}

	public static void AcceptCurrentSettings(Db db) => db.SetState("known", Read());

	static Known Read() => new() { Adapters = Adapters.List(false).ToDictionary(a => a.Id, a => new KnownAdapter { Name = a.Name, Gateway = a.Gateway, Config = a.Config, Effective = a.Effective }) };

	static string Describe(KnownAdapter k)
	{
		var text = k.Config.V4.Count == 0 && k.Config.V6.Count == 0 ? "Automatic" : "IPv4 " + DnsConfig.Describe(k.Config.V4) + ", IPv6 " + DnsConfig.Describe(k.Config.V6);
		// When only one family is configured, the other may still come from the network, so the
		// servers in use are shown too.
		bool family = k.Config.V4.Count == 0 || k.Config.V6.Count == 0;
		return text + (family && k.Effective.Count > 0 ? " (using " + string.Join(", ", k.Effective) + ")" : "");
	}

	void Watch(Db db, Settings cfg, bool first)
	{
		if (Switcher.Busy) return; // Signpost is applying its own change, which is not to be reported
		Known now = Read();
		// On the very first run nothing is stored, so no change is reported; the current state
		// simply becomes known.
		var known = db.GetState<Known>("known");
		if (known != null)
		{
			// Adapters that are new or gone are not compared and raise nothing.
			foreach (var (id, k) in now.Adapters)
				if (known.Adapters.TryGetValue(id, out var was))
				{
					// The configured servers changed.
					bool configChanged = !k.Config.Same(was.Config);
					// The configuration is the same and the gateway unchanged, but the servers actually in use differ.
					bool inUseChanged = !configChanged && k.Gateway != "" && k.Gateway == was.Gateway && !k.Effective.SequenceEqual(was.Effective);
					if (configChanged || inUseChanged)
					{
						// Checked again because Signpost may have started applying its own change
						// during this round.
						if (Switcher.Busy) return;
						string before = Describe(was), after = Describe(k);
						db.AddChange(new Change { Ts = Fmt.Now, Adapter = k.Name, Was = before, Now = after, BySignpost = false, Note = first ? "While Signpost was not running" : "" });
						Log.Write($"DNS settings of {k.Name} changed outside Signpost: {before} -> {after}");
						if (cfg.ChangeOn) db.AddAlert(Fmt.Now, "change", "DNS settings were changed", $"{k.Name}: was {before}; now {after}. Signpost did not make this change{(first ? "; it happened while Signpost was not running" : "")}.", "History");
					}
				}
		}
		// Always saved, so each change is reported once and not again next round.
		db.SetState("known", now);
	}
}
