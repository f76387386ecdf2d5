/*
 * Builds the list of DNS services the window shows and turns an address back into a readable name.
 * A fixed table of built-in resolvers is copied on each call, with custom services from the
 * database appended after it. The list is then checked against the active adapter's effective DNS
 * addresses. If a service's addresses contain the adapter's first IPv4 resolver, that service is
 * marked in use; if none do, a synthetic "current" entry is put in front. NameOf searches that
 * same list in order, so its answer depends on the order All produces.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Signpost.Core;

/// <summary>
/// The built-in directory. Callers get copies of these entries, so the list here is
/// never changed by edits made elsewhere.
/// </summary>
public static class Catalog
{
    /// <summary>
    /// Each entry holds one key, one category (standard, malware, family or ads), and exactly two
    /// IPv4 and two IPv6 addresses. Order matters because All and NameOf both take the first
    /// service whose addresses match. For example, a resolver shared by two entries would resolve
    /// to the one listed earlier.
    /// </summary>
    public static readonly Service[] BuiltIn =
    {
        // Cloudflare
        S("cloudflare",          "Cloudflare",                    "Cloudflare", "standard",
          "Cloudflare's 1.1.1.1. No filtering.", "1.1.1.1", "1.0.0.1",
          "2606:4700:4700::1111", "2606:4700:4700::1001",
          "https://cloudflare-dns.com/dns-query", "developers.cloudflare.com/1.1.1.1/ip-addresses"),
        S("cloudflare-malware",  "Cloudflare (blocks malware)",   "Cloudflare", "malware",
          "1.1.1.1 for Families: blocks known malware sites.", "1.1.1.2", "1.0.0.2",
          "2606:4700:4700::1112", "2606:4700:4700::1002",
          "https://security.cloudflare-dns.com/dns-query", "developers.cloudflare.com/1.1.1.1/setup"),
        S("cloudflare-family",   "Cloudflare (family)",           "Cloudflare", "family",
          "1.1.1.1 for Families: blocks malware and adult content.", "1.1.1.3", "1.0.0.3",
          "2606:4700:4700::1113", "2606:4700:4700::1003",
          "https://family.cloudflare-dns.com/dns-query", "developers.cloudflare.com/1.1.1.1/setup"),

        // Google
        S("google", "Google", "Google", "standard", "Google Public DNS. No filtering.",
          "8.8.8.8", "8.8.4.4", "2001:4860:4860::8888", "2001:4860:4860::8844",
          "https://dns.google/dns-query",
          "developers.google.com/speed/public-dns/docs/using"),

        // Quad9. The filtered service is the recommended one; 9.9.9.10 is the same
        // operator with no blocking, a separate address rather than a separate brand.
        S("quad9",       "Quad9",                 "Quad9", "malware",
          "Quad9's recommended service: blocks known malicious sites.", "9.9.9.9", "149.112.112.112",
          "2620:fe::fe", "2620:fe::9",
          "https://dns.quad9.net/dns-query", "quad9.net/service/service-addresses-and-features"),
        S("quad9-plain", "Quad9 (no blocking)",   "Quad9", "standard",
          "Quad9 without the malware blocking.", "9.9.9.10", "149.112.112.10",
          "2620:fe::10", "2620:fe::fe:10",
          "https://dns10.quad9.net/dns-query", "quad9.net/service/service-addresses-and-features"),

        // OpenDNS (Cisco)
        S("opendns",        "OpenDNS",                "Cisco OpenDNS", "standard",
          "Cisco's OpenDNS, the standard service.", "208.67.222.222", "208.67.220.220",
          "2620:119:35::35", "2620:119:53::53",
          "https://dns.opendns.com/dns-query", "opendns.com/setupguide"),
        S("opendns-family", "OpenDNS FamilyShield",   "Cisco OpenDNS", "family",
          "OpenDNS FamilyShield: set up in advance to block adult content.", "208.67.222.123", "208.67.220.123",
          "2620:119:35::123", "2620:119:53::123",
          "https://familyshield.opendns.com/dns-query", "opendns.com/setupguide"),

        // AdGuard
        S("adguard-plain", "AdGuard (no filtering)",       "AdGuard", "standard",
          "AdGuard DNS, the non-filtering servers.", "94.140.14.140", "94.140.14.141",
          "2a10:50c0::1:ff", "2a10:50c0::2:ff",
          "https://unfiltered.adguard-dns.com/dns-query", "adguard-dns.io/en/public-dns.html"),
        S("adguard",       "AdGuard (blocks ads)",         "AdGuard", "ads",
          "AdGuard DNS default: blocks ads and trackers.", "94.140.14.14", "94.140.15.15",
          "2a10:50c0::ad1:ff", "2a10:50c0::ad2:ff",
          "https://dns.adguard-dns.com/dns-query", "adguard-dns.io/en/public-dns.html"),
        S("adguard-family", "AdGuard (family)",            "AdGuard", "family",
          "AdGuard DNS family protection: blocks ads, trackers and adult content, and turns on safe search.",
          "94.140.14.15", "94.140.15.16",
          "2a10:50c0::bad1:ff", "2a10:50c0::bad2:ff",
          "https://family.adguard-dns.com/dns-query", "adguard-dns.io/en/public-dns.html"),

        // CleanBrowsing
        S("cleanbrowsing-security", "CleanBrowsing (security)",     "CleanBrowsing", "malware",
          "CleanBrowsing Security Filter: blocks phishing, spam and malware sites.", "185.228.168.9", "185.228.169.9",
          "2a0d:2a00:1::2", "2a0d:2a00:2::2",
          "https://doh.cleanbrowsing.org/doh/security-filter/", "cleanbrowsing.org/filters"),
        S("cleanbrowsing-adult",    "CleanBrowsing (adult filter)", "CleanBrowsing", "family",
          "CleanBrowsing Adult Filter: blocks adult, malicious and phishing sites.", "185.228.168.10", "185.228.169.11",
          "2a0d:2a00:1::1", "2a0d:2a00:2::1",
          "https://doh.cleanbrowsing.org/doh/adult-filter/", "cleanbrowsing.org/filters"),
        S("cleanbrowsing-family",   "CleanBrowsing (family)",       "CleanBrowsing", "family",
          "CleanBrowsing Family Filter: also blocks proxies, VPNs and mixed-content sites, with safe search.",
          "185.228.168.168", "185.228.169.168",
          "2a0d:2a00:1::", "2a0d:2a00:2::",
          "https://doh.cleanbrowsing.org/doh/family-filter/", "cleanbrowsing.org/filters"),

        // Control D
        S("controld",          "Control D",                     "Control D", "standard",
          "Control D's free unfiltered resolver.", "76.76.2.0", "76.76.10.0",
          "2606:1a40::", "2606:1a40:1::",
          "https://freedns.controld.com/p0", "docs.controld.com/docs/free-dns"),
        S("controld-malware",  "Control D (blocks malware)",    "Control D", "malware",
          "Control D's free malware-blocking resolver.", "76.76.2.1", "76.76.10.1",
          "2606:1a40::1", "2606:1a40:1::1",
          "https://freedns.controld.com/p1", "docs.controld.com/docs/free-dns"),
        S("controld-family",   "Control D (family)",            "Control D", "family",
          "Control D's free Family Friendly resolver.", "76.76.2.4", "76.76.10.4",
          "2606:1a40::4", "2606:1a40:1::4",
          "https://freedns.controld.com/family", "docs.controld.com/docs/free-dns"),

        // DNS.SB
        S("dnssb", "DNS.SB", "DNS.SB", "standard",
          "DNS.SB, a public resolver that keeps no logs.", "185.222.222.222", "45.11.45.11",
          "2a09::", "2a11::",
          "https://doh.dns.sb/dns-query", "dns.sb"),

        // DNS4EU, the European Union's public resolver
        S("dns4eu-plain", "DNS4EU (unfiltered)",      "DNS4EU", "standard",
          "The European Union's public resolver, unfiltered.", "86.54.11.100", "86.54.11.200",
          "2a13:1001::86:54:11:100", "2a13:1001::86:54:11:200",
          "https://unfiltered.joindns4.eu/dns-query", "joindns4.eu/for-public"),
        S("dns4eu",       "DNS4EU (protective)",       "DNS4EU", "malware",
          "DNS4EU protective resolution: blocks malware and phishing sites.", "86.54.11.1", "86.54.11.201",
          "2a13:1001::86:54:11:1", "2a13:1001::86:54:11:201",
          "https://protective.joindns4.eu/dns-query", "joindns4.eu/for-public"),
        S("dns4eu-child", "DNS4EU (child protection)", "DNS4EU", "family",
          "DNS4EU protective resolution with child protection.", "86.54.11.12", "86.54.11.212",
          "2a13:1001::86:54:11:12", "2a13:1001::86:54:11:212",
          "https://child.joindns4.eu/dns-query", "joindns4.eu/for-public"),
    };

    /// <summary>
    /// Parameters are positional: key, name, provider, category, description, the IPv4 pair, the
    /// IPv6 pair, the DoH URL and a source page. Addresses are stored exactly as written here and
    /// are normalized only later, in Copy.
    /// </summary>
    private static Service S(string key, string name, string provider, string cat, string about,
        string v4a, string v4b, string v6a, string v6b, string doh, string source) => new()
    {
        Key = key, Name = name, Provider = provider, Category = cat, Description = about,
        V4 = [v4a, v4b],
        V6 = [v6a, v6b],
        Doh = doh, Source = source,
    };

    /// <summary>
    /// Makes a fresh Service with new V4 and V6 lists, passing each address through Net.Normal so
    /// that later lookups compare normalized forms. InUse is not carried over, so a copy starts
    /// with that property's default.
    /// </summary>
    private static Service Copy(Service s) => new()
    {
        Key = s.Key, Name = s.Name, Provider = s.Provider, Category = s.Category,
        Description = s.Description,
        V4 = s.V4.Select(Net.Normal).ToList(),
        V6 = s.V6.Select(Net.Normal).ToList(),
        Doh = s.Doh, Source = s.Source,
    };

    /// <summary>
    /// The full list the window shows: built-ins, then custom services, and a synthetic
    /// "Current" entry for whatever this PC is already set to, which is usually the router.
    /// </summary>
    public static List<Service> All(Db db, AdapterInfo? active)
    {
        // Only built-ins go through Copy. Custom services are appended in the order db.Custom()
        // returns them, after every built-in, so a built-in wins any first-match lookup against a
        // custom entry with the same address.
        var list = BuiltIn.Select(Copy).Concat(db.Custom()).ToList();

        // Current first, so the overview of this PC sits at the top of the list.
        if (active is null || active.Effective.Count == 0) return list;

        // Safe to index later because Effective has at least one entry here, and Select keeps the
        // count.
        var current = active.Effective.Select(Net.Normal).ToList();
        // The first IPv4 resolver decides the match. If the adapter has none, the first effective
        // address is used instead, which may be IPv6. For example, if Effective is
        // ["2606:4700:4700::1111"] and Effective4 is empty, the lookup uses that IPv6 address and
        // finds the first Cloudflare entry.
        var firstV4 = active.Effective4.Select(Net.Normal).FirstOrDefault() ?? current[0];

        // The comparison ignores case so that IPv6 hex digits match whichever case they were
        // written in. Only firstV4 is checked, so a secondary address that belongs to a different
        // service does not affect the result.
        var match = list.FirstOrDefault(s => s.All.Contains(firstV4, StringComparer.OrdinalIgnoreCase));
        // The matched service stays where it is in the list. It is only flagged, and no "current"
        // entry is added.
        if (match is not null) { match.InUse = true; return list; }

        // Nothing matched: the connection is on the router's resolver, or its own.
        bool viaRouter = firstV4 == active.Gateway;
        list.Insert(0, new Service
        {
            Key = "current",
            Name = viaRouter ? "Current (your router)" : "Current",
            Provider = "Current",
            Category = "current",
            InUse = true,
            Description = active.Config.V4.Count == 0
                ? "What this PC uses now, handed out by the router or internet provider."
                : "What this PC is set to use now.",
            V4 = current.Where(a => !a.Contains(':')).ToList(),
            V6 = current.Where(a => a.Contains(':')).ToList(),
        });
        // In this branch the list starts with the "current" entry, followed by the built-ins and
        // then the custom services.
        return list;
    }

    /// <summary>A friendly name for an address, or the address itself if unknown.</summary>
    public static string NameOf(string address, IEnumerable<Service> services)
    {
        // The input is normalized so it compares equal to the normalized addresses that Copy and
        // All stored.
        address = Net.Normal(address);
        // Services are checked in the order given. With a list from All, the "current" entry, if
        // present, is checked first.
        var hit = services.FirstOrDefault(s => s.All.Contains(address, StringComparer.OrdinalIgnoreCase));
        return hit is null ? address
            : hit.Key == "current" ? $"{hit.Name} {address}"
            : hit.Name;
    }
}
