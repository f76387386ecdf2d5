using System.Net.NetworkInformation;

namespace Signpost.Core;

/// <summary>What kind of service something is. The string is stored in the
/// database; the sentence is what the person sees.</summary>
public static class Cat
{
    /// <summary>
    /// These strings are stored, so changing one orphans existing rows.
    /// </summary>
    public const string Standard = "standard", Malware = "malware", Family = "family", Ads = "ads", Custom = "custom", Current = "current";
    public static string Name(string cat) => cat switch
    {
        Standard => "Standard",
        Malware => "Blocks malware",
        Family => "Family filter",
        Ads => "Blocks ads",
        Custom => "Added by you",
        Current => "From your router or ISP",
        _ => cat
    };
    public static bool Filters(string cat) => cat is Malware or Family or Ads;
}

/// <summary>One DNS service, whatever came with it: the built-in list, a
/// provider's own list, or yours.</summary>
public sealed class Service
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public string Provider { get; set; } = "";
    public string Category { get; set; } = Cat.Standard;
    public string Description { get; set; } = "";
    public List<string> V4 { get; set; } = new();
    public List<string> V6 { get; set; } = new();
    /// <summary>An HTTPS (DoH) template; "" when there is none.</summary>
    public string Doh { get; set; } = "";
    /// <summary>Where it came from.</summary>
    public string Source { get; set; } = "";
    /// <summary>Whether the current configuration of the watched adapter
    /// includes one of this service's addresses.</summary>
    public bool InUse { get; set; }

    /// <summary>
    /// Built-in means neither a user entry nor the adapter's current servers.
    /// </summary>
    public bool BuiltIn => !Key.StartsWith("custom:") && Key != Cat.Current;
    /// <summary>
    /// Returns 0 for non-custom keys or a non-numeric suffix, so 0 means no custom id.
    /// </summary>
    public long CustomId => Key.StartsWith("custom:") && long.TryParse(Key[7..], out long id) ? id : 0;
    public IEnumerable<string> All => V4.Concat(V6);
    /// <summary>First IPv4, else first IPv6.</summary>
    public string Primary => V4.FirstOrDefault() ?? V6.FirstOrDefault() ?? "";
    public string Addresses => string.Join(", ", All);
}

/// <summary>What an adapter is configured to use: exact addresses. Empty
/// lists mean automatic.</summary>
public sealed class DnsConfig
{
    public List<string> V4 { get; set; } = new();
    public List<string> V6 { get; set; } = new();
    /// <summary>DNS over HTTPS entries, address plus template each.</summary>
    public List<DohEntry> Doh { get; set; } = new();

    /// <summary>
    /// Order matters and DoH entries are not compared, so only a changed address list or order
    /// counts as different.
    /// </summary>
    public bool Same(DnsConfig o) =>
        V4.SequenceEqual(o.V4, StringComparer.OrdinalIgnoreCase) && V6.SequenceEqual(o.V6, StringComparer.OrdinalIgnoreCase);

    public static string Describe(List<string> list) => list.Count == 0 ? "Automatic" : string.Join(", ", list);
    public string Text => "IPv4: " + Describe(V4) + "  ·  IPv6: " + Describe(V6) + (Doh.Count > 0 ? "  ·  encrypted" : "");
}

/// <summary>One DNS-over-HTTPS setting: the address it applies to, the
/// template, and a flags number.</summary>
public sealed class DohEntry
{
    public string Address { get; set; } = "";
    public string Template { get; set; } = "";
    public long Flags { get; set; }
    public override string ToString() => $"{Address}|{Template}|{Flags}";
}

/// <summary>What Windows says about one interface.</summary>
public sealed class AdapterInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>Interface indexes for IPv4 and IPv6.</summary>
    public int Index4 { get; set; }
    public int Index6 { get; set; }
    public bool Up { get; set; }
    public bool Virtual { get; set; }
    public bool Active { get; set; }
    public string Gateway { get; set; } = "";
    /// <summary>The DNS servers the system actually uses now.</summary>
    public List<string> Effective { get; set; } = new();
    public DnsConfig Config { get; set; } = new();
    /// <summary>
    /// IPv4 is told apart by the absence of a colon.
    /// </summary>
    public IEnumerable<string> Effective4 => Effective.Where(a => !a.Contains(':'));
}
