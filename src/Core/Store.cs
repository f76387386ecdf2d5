/*
 * Plain data types for what is kept between uses: saved DNS profiles, per-adapter configurations
 * with a time, benchmark runs with one result per service, and background samples with their
 * status codes. Status strings are stored as written, and St.Name turns them into the words shown.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Signpost.Core;

/// <summary>A saved DNS arrangement: a service's addresses, with or without
/// DNS over HTTPS.</summary>
public sealed class Profile
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string ServiceKey { get; set; } = "";
    public string ServiceName { get; set; } = "";
    public bool Encrypted { get; set; }
    public DnsConfig Config { get; set; } = new();
    /// <summary>The adapters this applies to.</summary>
    public List<string> Adapters { get; set; } = new();
}

public sealed class Original
{
    public long Ts { get; set; }
    public string AdapterId { get; set; } = "";
    public string Name { get; set; } = "";
    public DnsConfig Config { get; set; } = new();
}

public sealed class RunRow
{
    public long Id { get; set; }
    public long Ts { get; set; }
    public string Adapter { get; set; } = "";
    public string Network { get; set; } = "";
    public string Best { get; set; } = "";
    public bool Cancelled { get; set; }
    public int Services { get; set; }
}

public sealed class Result
{
    public long RunId { get; set; }
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public string Address { get; set; } = "";
    public bool InUse { get; set; }
    /// <summary>
    /// NaN means not measured; Export writes it as an empty cell.
    /// </summary>
    public double CachedMed { get; set; } = double.NaN;
    public double CachedP95 { get; set; } = double.NaN;
    public double CachedAvg { get; set; } = double.NaN;
    public double UncachedMed { get; set; } = double.NaN;
    public double UncachedP95 { get; set; } = double.NaN;
    public double UncachedAvg { get; set; } = double.NaN;
    public int Sent { get; set; }
    public int Answered { get; set; }
    public int Rank { get; set; }
    /// <summary>
    /// -1 means not checked, 1 yes and 0 no; Export writes -1 as an empty cell.
    /// </summary>
    public int Doh { get; set; } = -1;
    public int Dnssec { get; set; } = -1;
    public int Fake { get; set; } = -1;
    /// <summary>
    /// For example, 47 answered out of 50 sent gives 94; nothing sent gives 0, not a division by
    /// zero.
    /// </summary>
    public double Reliability => Sent == 0 ? 0 : 100.0 * Answered / Sent;
    /// <summary>
    /// The mean of the two medians, so 20 and 80 give 50; NaN when either is missing.
    /// </summary>
    public double Score => (double.IsNaN(CachedMed) || double.IsNaN(UncachedMed)) ? double.NaN : (CachedMed + UncachedMed) / 2;
    /// <summary>
    /// Also true when nothing was sent.
    /// </summary>
    public bool Dead => Answered == 0;
}

public static class St
{
    public const string Ok = "ok", Slow = "slow", Fail = "fail", Offline = "offline";
    /// <summary>
    /// An unknown status is shown as its stored string.
    /// </summary>
    public static string Name(string status) => status switch
    {
        Ok => "Working",
        Slow => "Very slow",
        Fail => "Not answering",
        Offline => "Connection down",
        _ => status
    };
}

public sealed class Sample
{
    public long Ts { get; set; }
    public string Server { get; set; } = "";
    public string Service { get; set; } = "";
    public double Cached { get; set; } = double.NaN;
    public double Uncached { get; set; } = double.NaN;
    public string Status { get; set; } = St.Ok;
    public int Sent { get; set; }
    public int Failed { get; set; }
}
