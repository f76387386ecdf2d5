namespace Signpost.Core;

/// <summary>DNS resource-record types Signpost knows how to ask for and display.</summary>
public static class Rr
{
    /// <summary>
    /// These are the numeric type codes used on the wire by DNS; OPT is the EDNS pseudo-record and
    /// has no display name.
    /// </summary>
    public const ushort A = 1, NS = 2, CNAME = 5, SOA = 6, PTR = 12, MX = 15, TXT = 16, AAAA = 28, OPT = 41;

    /// <summary>
    /// Types without a name here are shown by number, e.g. 33 gives "TYPE33".
    /// </summary>
    public static string Name(ushort type) => type switch
    {
        A => "A", NS => "NS", CNAME => "CNAME", SOA => "SOA", PTR => "PTR", MX => "MX", TXT => "TXT", AAAA => "AAAA",
        _ => $"TYPE{type}"
    };

    /// <summary>The record types offered for asking.</summary>
    public static readonly (string Name, ushort Type)[] Askable = [("A", A), ("AAAA", AAAA), ("CNAME", CNAME), ("MX", MX), ("TXT", TXT), ("NS", NS)];
}

/// <summary>One record from a DNS answer.</summary>
public sealed class DnsRecord
{
    /// <summary>
    /// Holds the numeric type code; Rr.Name turns it into a label.
    /// </summary>
    public ushort Type;
    public string Name = "";
    /// <summary>
    /// Time to live in seconds.
    /// </summary>
    public uint Ttl;

    /// <summary>The record's data as readable text.</summary>
    public string Data = "";
}
