using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Win32;

namespace Signpost.Core;

public static class Adapters
{
    private const string Tcp4 = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\";
    private const string Tcp6 = @"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters\Interfaces\";

    // How an encryption entry got into Windows' store, so it can be undone the same way.
    private const long Added = 1;
    private const long Replaced = 2;

    /// <summary>DNS encryption is built in from Windows 11 (build 22000).</summary>
    public static bool EncryptedDnsSupported => Environment.OSVersion.Version.Build >= 22000;

    /// <summary>
    /// Matched as substrings of the lowercased name and description; a match only sorts the adapter
    /// lower, it never hides it.
    /// </summary>
    private static readonly string[] VirtualWords = ["tailscale", "wireguard", "wintun", "tap-", "vpn", "hyper-v",
        "virtual", "vmware", "virtualbox", "loopback", "bluetooth", "zerotier",
        "openvpn", "fortinet", "anyconnect", "docker", "wsl"];

    // -----------------------------------------------------------------------
    //  What adapters are there?
    // -----------------------------------------------------------------------

    public static List<AdapterInfo> List(bool includeDown = false)
    {
        // Looked up once for the whole listing rather than once per adapter.
        var route = RouteAddress();
        var all = new List<AdapterInfo>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            try
            {
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                    continue;
                var ip = nic.GetIPProperties();
                var a = new AdapterInfo
                {
                    Id = nic.Id, Name = nic.Name, Description = nic.Description,
                    Up = nic.OperationalStatus == OperationalStatus.Up,
                };
                // An adapter without one family keeps index 0 there, and Apply then skips that
                // family.
                try { a.Index4 = ip.GetIPv4Properties().Index; } catch { }
                try { a.Index6 = ip.GetIPv6Properties().Index; } catch { }

                string sig = (nic.Name + " " + nic.Description).ToLowerInvariant();
                a.Virtual = VirtualWords.Any(sig.Contains);
                a.Gateway = ip.GatewayAddresses.Select(g => g.Address).FirstOrDefault(g =>
                    g.AddressFamily == AddressFamily.InterNetwork && !g.Equals(IPAddress.Any))?.ToString() ?? "";
                // Leaves out the fec0:0:0:ffff site-local addresses that Windows fills in when
                // nothing is configured for IPv6.
                a.Effective = ip.DnsAddresses.Where(d => !d.ToString().StartsWith("fec0:0:0:ffff", StringComparison.OrdinalIgnoreCase))
                                 .Select(d => d.ToString()).ToList();
                // The active adapter is the one that owns the local address of the route found by
                // RouteAddress.
                a.Active = route != null && ip.UnicastAddresses.Any(u => u.Address.Equals(route));
                a.Config = ReadConfig(nic.Id);
                if (a.Up || includeDown) all.Add(a);
            }
            catch (Exception e)
            {
                // One adapter failing is logged and skipped, so the rest are still listed.
                Log.Write("Adapter " + nic.Name + ": " + e.Message);
            }
        }
        // Active adapter first, then physical before virtual, then by name.
        return all.OrderByDescending(a => a.Active).ThenBy(a => a.Virtual).ThenBy(a => a.Name).ToList();
    }

    public static AdapterInfo? Active() => List().FirstOrDefault(a => a.Active);

    /// <summary>Which adapter carries the traffic. Opens the path, sends nothing.</summary>
    private static IPAddress? RouteAddress()
    {
        try
        {
            using var sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Connecting a UDP socket only picks a route and a local address; no packet is sent,
            // and only IPv4 is checked.
            sock.Connect(new IPEndPoint(IPAddress.Parse("1.1.1.1"), 53));
            return ((IPEndPoint)sock.LocalEndPoint!).Address;
        }
        catch { return null; }
    }

    // -----------------------------------------------------------------------
    //  What does Windows believe right now? (from the registry)
    // -----------------------------------------------------------------------

    private static List<string> Split(object? value) =>
        ((value as string) ?? "").Split([',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                 .Select(Net.Normal).ToList();

    public static DnsConfig ReadConfig(string adapterId)
    {
        var c = new DnsConfig();
        try
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            // A missing key reads as an empty list; for NameServer, empty means DHCP.
            using (var k = hklm.OpenSubKey(Tcp4 + adapterId)) c.V4 = Split(k?.GetValue("NameServer"));
            using (var k = hklm.OpenSubKey(Tcp6 + adapterId)) c.V6 = Split(k?.GetValue("NameServer"));
        }
        catch (Exception e)
        {
            Log.Write("Read DNS settings of " + adapterId + ": " + e.Message);
        }
        return c;
    }

    // -----------------------------------------------------------------------
    //  Setting and checking
    // -----------------------------------------------------------------------

    /// <summary>
    /// Runs Windows' own netsh and returns its exit code with everything it printed.
    /// </summary>
    private static (int, string) Netsh(string args)
    {
        var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "netsh.exe"), args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using var p = Process.Start(psi)!;
        // Both pipes are read to the end before the wait. With no timeout on these reads, the 20 s
        // wait limit only applies once output is finished.
        string output = (p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd()).Trim();
        p.WaitForExit(20_000);
        return (p.ExitCode, output);
    }

    /// <summary>A value that cannot break out of its place in a netsh command line.</summary>
    private static bool SafeArg(string s) => !s.Any(c => char.IsWhiteSpace(c) || c == '"');

    /// <param name="log">Every command is written there, with what it said, exactly as it was run.</param>
    public static string Apply(AdapterInfo adapter, DnsConfig wanted, List<string> log)
    {
        void Run(string args)
        {
            var (code, output) = Netsh(args);
            log.Add($"netsh {args} -> {code}" + (output == "" ? "" : " " + output.ReplaceLineEndings(" ")));
            if (code != 0) throw new InvalidOperationException(output != "" ? output : $"netsh ended with code {code}");
        }

        try
        {
            foreach (var (fam, index, list) in new[] {
                ("ipv4", adapter.Index4, wanted.V4),
                ("ipv6", adapter.Index6, wanted.V6)})
            {
                // Index 0 means the adapter has no interface for that family.
                if (index == 0) continue;
                // Every address is checked before any command runs for this family, so text from
                // the list cannot reach the command line.
                var bad = list.FirstOrDefault(a => !Net.IsIp(a, out _));
                if (bad != null) throw new ArgumentException("Not an IP address: " + bad);
                if (list.Count == 0)
                    Run($"interface {fam} set dnsservers name={index} source=dhcp");
                else
                {
                    // The first address replaces the whole list; the rest are appended in order
                    // from position 2.
                    Run($"interface {fam} set dnsservers name={index} source=static address={list[0]} register=primary validate=no");
                    for (int i = 1; i < list.Count; i++)
                        Run($"interface {fam} add dnsservers name={index} address={list[i]} index={i + 1} validate=no");
                }
            }
        }
        catch (Exception e)
        {
            return adapter.Name + ": " + e.Message;
        }

        // Read back from the registry, since a zero exit code alone does not prove Windows kept
        // the settings.
        var after = ReadConfig(adapter.Id);
        var probe = new DnsConfig
        {
            V4 = wanted.V4.Select(Net.Normal).ToList(),
            // Leave IPv6 alone when we never touched it.
            V6 = adapter.Index6 == 0 ? after.V6 : wanted.V6.Select(Net.Normal).ToList(),
        };
        return after.Same(probe) ? "" : adapter.Name + ": Windows did not take the new settings (it holds " + after.Text + ").";
    }

    /// <summary>
    /// Registers each server's encryption template in Windows' own store, with automatic
    /// upgrade on and plain fallback off. An entry is added when the store has none for
    /// that address, otherwise the existing one is changed; which of the two happened is
    /// recorded so Unencrypt can undo it the same way.
    /// </summary>
    public static List<DohEntry> Encrypt(List<DohEntry> entries, List<string> log)
    {
        var done = new List<DohEntry>();
        foreach (var e in entries)
        {
            // The template is put into the command line as is, so a value with spaces or quotes is
            // skipped rather than run.
            if (!Net.IsIp(e.Address, out var ip) || e.Template == "" || !SafeArg(e.Template)) continue;
            var q = $"encryption server={ip} dohtemplate={e.Template} autoupgrade=yes udpfallback=no";
            // add is tried first; when it fails, usually because an entry exists, set is tried.
            // The verb that worked decides how Unencrypt undoes it.
            foreach (var (verb, how) in new[] { ("add", Added), ("set", Replaced) })
            {
                var (code, output) = Netsh($"dnsclient {verb} {q}");
                log.Add($"netsh dnsclient {verb} {q} -> {code} {output.ReplaceLineEndings(" ")}".TrimEnd());
                if (code == 0) { done.Add(new DohEntry { Address = ip.ToString(), Template = e.Template, Flags = how }); break; }
            }
        }
        return done;
    }

    /// <summary>
    /// Undoes Encrypt: entries it added are deleted, entries it changed are set back to
    /// plain lookups with fallback. Best-effort: each command is logged and the rest still run.
    /// </summary>
    public static void Unencrypt(List<DohEntry> registered, List<string> log)
    {
        foreach (var e in registered)
        {
            if (!Net.IsIp(e.Address, out _) || !SafeArg(e.Template)) continue;
            // Anything not marked Added is treated as Replaced and set back to plain lookups with
            // fallback.
            var q = e.Flags == Added
                ? $"dnsclient delete encryption server={e.Address} protocol=doh"
                : $"dnsclient set encryption server={e.Address} dohtemplate={e.Template} autoupgrade=no udpfallback=yes";
            var (code, output) = Netsh(q);
            log.Add($"netsh {q} -> {code} {output.ReplaceLineEndings(" ")}".TrimEnd());
        }
    }

    /// <summary>What a service's encryption part comes to, one entry per resolver address.</summary>
    public static List<DohEntry> DohFor(Service s) => s.Doh == ""
        ? []
        : s.All.Select(a => new DohEntry { Address = Net.Normal(a), Template = DnsWire.DohUrl(s.Doh) }).ToList();

    /// <returns>True when the cache was flushed.</returns>
    public static bool Flush()
    {
        // A nonzero return from the API means success; a zero result or a failed call falls
        // through to ipconfig.
        try { if (DnsFlushResolverCache() != 0) return true; } catch { }
        // Otherwise ipconfig does the same.
        try
        {
            using var p = Process.Start(new ProcessStartInfo(
                Path.Combine(Environment.SystemDirectory, "ipconfig.exe"), "/flushdns")
            { UseShellExecute = false, CreateNoWindow = true });
            // After a 10 s wait with no exit, reading ExitCode throws and is caught below as a
            // failure.
            p!.WaitForExit(10_000);
            return p.ExitCode == 0;
        }
        catch (Exception e)
        {
            Log.Write("Flush: " + e.Message);
            return false;
        }
    }

    [System.Runtime.InteropServices.DllImport("dnsapi.dll", EntryPoint = "DnsFlushResolverCache")]
    private static extern uint DnsFlushResolverCache();

    /// <summary>Names that any working resolver gives an answer for.</summary>
    public static readonly string[] TestNames = ["example.com", "www.wikipedia.org", "www.microsoft.com"];

    /// <summary>
    /// What the first test name that answers resolves to through Windows itself, flushing
    /// between attempts. Empty = failure.
    /// </summary>
    public static string ResolveThroughWindows(int attempts = 3)
    {
        for (int i = 0; i < attempts; i++)
        {
            foreach (var host in TestNames)
            {
                try
                {
                    var task = Dns.GetHostAddressesAsync(host);
                    // Stops at the first name that answers. Each name gets up to 5 s, so three
                    // attempts can take about 3 × (3 × 5 + 1.5) s.
                    if (task.Wait(5000) && task.Result.Length > 0) return $"{host} → {task.Result[0]}";
                }
                catch { }
            }
            // Flushed between rounds so the next round cannot be served an old cached answer.
            Flush();
            Thread.Sleep(1500);
        }
        return "";
    }
}
