/*
 * Builds DNS queries by hand and reads the replies into a DnsReply, over UDP, TCP or HTTPS. Each
 * transport encodes its question with Build, sends it, and passes the received bytes to TryParse.
 * TryParse fills the reply only when the id, the first question's name and its type match the
 * query. Ask tries UDP first and repeats the question over TCP when the reply carries the
 * truncation flag. Failures become short text in DnsReply.Error instead of being thrown, and times
 * come from a Stopwatch timestamp taken before the query leaves.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Signpost.Core;

/// <summary>The answer to one test.</summary>
public sealed class DnsReply
{
    /// <summary>True when a complete DNS answer arrived.</summary>
    public bool Arrived;
    /// <summary>
    /// Stays -1 until TryParse copies the low four bits of the header's fourth byte into it.
    /// </summary>
    public int Rcode = -1;
    /// <summary>
    /// Stays NaN unless a matching reply is parsed, so a missing time never reads as zero.
    /// </summary>
    public double Ms = double.NaN;
    public bool Ad, Truncated;
    public List<DnsRecord> Answers = new();
    public string Error = "";
    /// <summary>
    /// NoError and NxDomain both count as answered; any other code, such as ServFail, does not.
    /// </summary>
    public bool Answered => Arrived && (Rcode == DnsWire.NoError || Rcode == DnsWire.NxDomain);

    /// <summary>
    /// With no reply, the error text is shown, or "No reply" when it is empty; an unlisted code
    /// such as 9 comes out as "Code 9".
    /// </summary>
    public string RcodeName => !Arrived ? (Error == "" ? "No reply" : Error) : Rcode switch
    {
        0 => "OK", 1 => "Format error", 2 => "Server failure",
        3 => "No such name", 4 => "Not implemented", 5 => "Refused", _ => "Code " + Rcode,
    };
}

/// <summary>Builds a DNS query and reads the answer. Written by hand so every
/// query goes out as we say.</summary>
public static class DnsWire
{
    /// <summary>The response codes the checks read.</summary>
    public const int NoError = 0, ServFail = 2, NxDomain = 3;

    /// <summary>Names that are not ASCII, written the way the network wants.</summary>
    public static string Ascii(string name)
    {
        // Spaces and a trailing root dot are trimmed before IDN mapping; if the mapping throws,
        // the trimmed name is returned unchanged, so Build still has something to encode.
        name = name.Trim().TrimEnd('.');
        try { return Idn.GetAscii(name); } catch { return name; }
    }

    /// <summary>A label nobody else could have asked for, so nothing cached
    /// anywhere along the path can answer it.</summary>
    public static string RandomLabel(int length = 12)
    {
        Span<byte> b = stackalloc byte[length];
        RandomNumberGenerator.Fill(b);
        StringBuilder sb = new(length);
        // The first character is taken modulo 26, so it is always a letter; later ones are taken
        // modulo 36 and may be digits. A first byte of 200 gives 200 % 26 = 18, which is 's'.
        for (int i = 0; i < length; i++) sb.Append("abcdefghijklmnopqrstuvwxyz0123456789"[b[i] % (i == 0 ? 26 : 36)]);
        return sb.ToString();
    }

    /// <summary>Build a query. With DNSSEC it carries an EDNS record that asks
    /// for the DNSSEC data too.</summary>
    public static byte[] Build(string name, ushort type, ushort id, bool dnssec)
    {
        var ms = new MemoryStream(64);
        // Writes the low 16 bits big-endian, the byte order DNS uses on the wire.
        void U16(int v) { ms.WriteByte((byte)(v >> 8)); ms.WriteByte((byte)v); }
        // Header: the id, flags 0x0100 (only recursion desired), one question, no answer or
        // authority records, and one additional record when the EDNS record follows.
        U16(id); U16(0b0000_0001_0000_0000); U16(1); U16(0); U16(0); U16(dnssec ? 1 : 0);
        // Empty parts, such as those from doubled dots, are dropped; each label is written as a
        // length byte followed by its ASCII bytes.
        foreach (var part in Ascii(name).Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            var bytes = Encoding.ASCII.GetBytes(part);
            // A length above 63 would set the top bits that ReadName takes as a compression
            // pointer.
            if (bytes.Length > 63) throw new ArgumentException("A part of the name is longer than 63 characters.");
            ms.WriteByte((byte)bytes.Length); ms.Write(bytes);
        }
        // The zero byte ends the name; the query type and class 1 (Internet) follow.
        ms.WriteByte(0); U16(type); U16(1);
        // The OPT record: root name, type OPT, a class field of 1232 giving the UDP payload size
        // offered, zero extended rcode and version, flags 0x8000 (the DO bit asking for DNSSEC
        // records), and no data.
        if (dnssec) { ms.WriteByte(0); U16(Rr.OPT); U16(1232); ms.WriteByte(0); ms.WriteByte(0); U16(0x8000); U16(0); }
        return ms.ToArray();
    }

    /// <summary>
    /// Reads a possibly compressed name starting at pos and leaves pos just past it. After the
    /// first pointer, pos is fixed at two bytes past that pointer, because the rest of the name
    /// lies elsewhere in the message.
    /// </summary>
    private static string ReadName(byte[] b, int len, ref int pos)
    {
        var sb = new StringBuilder();
        int p = pos, hops = 0; bool jumped = false;
        while (true)
        {
            if (p >= len) throw new FormatException();
            int n = b[p];
            if (n == 0) { p++; break; }
            if ((n & 0xC0) == 0xC0)
            {
                // More than 20 pointer hops throws, so pointer loops cannot spin forever.
                if (p + 1 >= len || ++hops > 20) throw new FormatException();
                if (!jumped) pos = p + 2;
                jumped = true;
                // The low six bits and the next byte give an offset from the start of the message;
                // bytes C0 0C jump to offset 12, just after the header.
                p = ((n & 0x3F) << 8) | b[p + 1];
                continue;
            }
            p++;
            if (p + n > len) throw new FormatException();
            if (sb.Length > 0) sb.Append('.');
            sb.Append(Encoding.ASCII.GetString(b, p, n));
            p += n;
        }
        if (!jumped) pos = p;
        // A name with no labels, the root, is returned as ".".
        return sb.Length == 0 ? "." : sb.ToString();
    }

    /// <summary>Read an answer, but only if it is for our question: our id,
    /// our name and our type. Anything else is ignored, which is what
    /// protects the result from answers meant for someone else.</summary>
    public static bool TryParse(byte[] b, int len, ushort id, string name, ushort type, DnsReply into)
    {
        try
        {
            // Rejects anything shorter than the 12-byte header, anything with another id, and
            // anything without the QR bit that marks a response.
            if (len < 12 || ((b[0] << 8) | b[1]) != id || (b[2] & 0x80) == 0) return false;
            int qd = (b[4] << 8) | b[5], an = (b[6] << 8) | b[7], pos = 12;
            for (int q = 0; q < qd; q++)
            {
                var qn = ReadName(b, len, ref pos);
                // Reads the type, then skips the type and class together (4 bytes).
                int qt = (b[pos] << 8) | b[pos + 1]; pos += 4;
                // Only the first question is compared, and both names go through the same IDN
                // mapping and a case-insensitive comparison, so "Example.com." matches
                // "example.com".
                if (q == 0 && (qt != type || !Ascii(qn).Equals(Ascii(name), StringComparison.OrdinalIgnoreCase))) return false;
            }
            // TC flag, AD flag and rcode are read only after the question has matched.
            into.Truncated = (b[2] & 0x02) != 0;
            into.Ad = (b[3] & 0x20) != 0;
            into.Rcode = b[3] & 0x0F;
            for (int a = 0; a < an && pos < len; a++)
            {
                var rec = new DnsRecord { Name = ReadName(b, len, ref pos) };
                rec.Type = (ushort)((b[pos] << 8) | b[pos + 1]);
                rec.Ttl = (uint)((b[pos + 4] << 24) | (b[pos + 5] << 16) | (b[pos + 6] << 8) | b[pos + 7]);
                // The fixed part of each record is type, class, TTL and data length, 10 bytes in
                // all; the class is not read.
                int dl = (b[pos + 8] << 8) | b[pos + 9]; pos += 10;
                // A record whose data runs past the buffer ends the loop, and the records read so
                // far are kept.
                if (pos + dl > len) break;
                // Names inside the data are read through this copy, so pos moves only by the
                // declared data length.
                int here = pos;
                string data;
                switch (rec.Type)
                {
                    // A or AAAA data of the wrong length falls through to the "(n bytes)" default.
                    case Rr.A when dl == 4: data = new IPAddress(b.AsSpan(pos, 4)).ToString(); break;
                    case Rr.AAAA when dl == 16: data = new IPAddress(b.AsSpan(pos, 16)).ToString(); break;
                    case Rr.NS: case Rr.CNAME: case Rr.PTR: data = ReadName(b, len, ref here); break;
                    // Preference, then exchange name, giving text such as "10 mail.example".
                    case Rr.MX: data = (b[pos] << 8 | b[pos + 1]) + " " + ReadNameAt(b, len, pos + 2); break;
                    case Rr.TXT: data = Txt(b, pos, dl); break;
                    // Only the first name in SOA data, the primary server, is read.
                    case Rr.SOA: data = ReadName(b, len, ref here); break;
                    default: data = "(" + dl + " bytes)"; break;
                }
                rec.Data = data;
                pos += dl;
                into.Answers.Add(rec);
            }
            into.Arrived = true;
            return true;
        }
        catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentException) { return false; }
    }

    private static string ReadNameAt(byte[] b, int len, int pos) => ReadName(b, len, ref pos);

    /// <summary>
    /// TXT data is a run of length-prefixed strings; they are joined with no separator and wrapped
    /// in quotes, and a length running past the record's end stops the read.
    /// </summary>
    private static string Txt(byte[] b, int pos, int rdlen)
    {
        var sb = new StringBuilder();
        int end = pos + rdlen;
        while (pos < end)
        {
            int n = b[pos++]; if (pos + n > end) break;
            sb.Append(Encoding.UTF8.GetString(b, pos, n));
            pos += n;
        }
        return "\"" + sb + "\"";
    }

    /// <summary>
    /// The upper bound is exclusive, so ids run from 1 to 65535 and never match the 0 that Doh
    /// sends.
    /// </summary>
    private static ushort NewId() => (ushort)RandomNumberGenerator.GetInt32(1, 65536);

    /// <summary>UDP, which is almost everything.</summary>
    public static DnsReply Udp(IPAddress server, string name, ushort type = Rr.A, int timeoutMs = 2000, bool dnssec = false)
    {
        var r = new DnsReply();
        try
        {
            ushort id = NewId();
            var query = Build(name, type, id, dnssec);
            var buf = new byte[4096];
            using var s = new Socket(server.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            // A connected UDP socket only receives datagrams from this server's port 53.
            s.Connect(new IPEndPoint(server, 53));
            long start = Stopwatch.GetTimestamp();
            s.Send(query);
            while (true)
            {
                // Replies for other questions are ignored, so the wait keeps
                // going until the real answer or the overall limit.
                int left = timeoutMs - (int)Stopwatch.GetElapsedTime(start).TotalMilliseconds;
                if (left <= 0) { r.Error = "No reply"; break; }
                // Each receive waits only for the time left: with a 2000 ms limit and 700 ms spent
                // on an unrelated reply, the next wait is 1300 ms.
                s.ReceiveTimeout = left;
                int n = s.Receive(buf);
                double ms = Stopwatch.GetElapsedTime(start).TotalMilliseconds;
                // The time is taken before parsing; a reply that fails to match starts another
                // wait.
                if (TryParse(buf, n, id, name, type, r)) { r.Ms = ms; break; }
            }
        }
        catch (SocketException e)
        {
            // A receive timeout shows up as TimedOut; on Windows, a UDP ConnectionReset reports
            // that nothing listened on the port.
            r.Error = e.SocketErrorCode == SocketError.TimedOut ? "No reply"
                : e.SocketErrorCode is SocketError.HostUnreachable or SocketError.NetworkUnreachable or SocketError.AddressNotAvailable
                    ? "Unreachable" : e.SocketErrorCode == SocketError.ConnectionReset ? "Nothing listening" : e.SocketErrorCode.ToString();
        }
        catch (Exception e) { r.Error = e.Message; }
        return r;
    }

    /// <summary>TCP, for the rare reply too long for UDP and for the servers
    /// that only speak TCP at all.</summary>
    public static DnsReply Tcp(IPAddress server, string name, ushort type, int timeoutMs = 3000)
    {
        var r = new DnsReply();
        try
        {
            ushort id = NewId();
            var query = Build(name, type, id, false);
            // These timeouts apply to each read and write separately, not to the whole exchange.
            using var c = new TcpClient(server.AddressFamily) { SendTimeout = timeoutMs, ReceiveTimeout = timeoutMs };
            long start = Stopwatch.GetTimestamp();
            // The timer starts before connecting, so the reported time includes connection setup.
            if (!c.ConnectAsync(server, 53).Wait(timeoutMs)) { r.Error = "No reply"; return r; }
            var ns = c.GetStream();
            // DNS over TCP prefixes each message with its length as two big-endian bytes.
            var framed = new byte[2 + query.Length];
            framed[0] = (byte)(query.Length >> 8); framed[1] = (byte)query.Length;
            query.CopyTo(framed, 2);
            ns.Write(framed);
            var lenbuf = new byte[2];
            // ReadExactly throws if the stream ends early, and the catch reports that as "No
            // reply".
            ns.ReadExactly(lenbuf);
            var body = new byte[(lenbuf[0] << 8) | lenbuf[1]];
            ns.ReadExactly(body);
            // A reply that does not match is reported as "Unreadable reply"; there is no second
            // read.
            if (TryParse(body, body.Length, id, name, type, r)) r.Ms = Stopwatch.GetElapsedTime(start).TotalMilliseconds;
            else r.Error = "Unreadable reply";
        }
        catch (Exception e) { r.Error = e is IOException or SocketException ? "No reply" : e.Message; }
        return r;
    }

    /// <summary>Ask about one name, preferring UDP and going to TCP when the
    /// answer is flagged as too large.</summary>
    public static DnsReply Ask(IPAddress server, string name, ushort type, int timeoutMs = 2000)
    {
        var r = Udp(server, name, type, timeoutMs);
        // TCP gets one more second; if it brings nothing, the truncated UDP reply is returned.
        if (r.Arrived && r.Truncated) { var t = Tcp(server, name, type, timeoutMs + 1000); if (t.Arrived) return t; }
        return r;
    }

    private static readonly IdnMapping Idn = new();

    /// <summary>Ask over HTTPS to a chosen address while verifying that the
    /// certificate is for the name in the URL: the connection is made to the
    /// address being tested, but checked against the template's name.</summary>
    public static async Task<DnsReply> Doh(string url, IPAddress connectTo, string name, ushort type, int timeoutMs = 4000)
    {
        var r = new DnsReply();
        try
        {
            // Proxy, redirects and cookies are off, so the request reaches only connectTo.
            var handler = new SocketsHttpHandler
            {
                UseProxy = false,
                AllowAutoRedirect = false,
                UseCookies = false,
                ConnectTimeout = TimeSpan.FromMilliseconds(timeoutMs),
                ConnectCallback = async (_, token) =>
                {
                    // The URL's host is never resolved: the socket dials connectTo on port 443,
                    // and the handler still runs TLS and its certificate check against the URL's
                    // host name.
                    var s = new Socket(connectTo.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                    try { await s.ConnectAsync(new IPEndPoint(connectTo, 443), token); return new NetworkStream(s, true); }
                    catch { s.Dispose(); throw; }
                }
            };
            using var http = new HttpClient(handler) { Timeout = TimeSpan.FromMilliseconds(timeoutMs) };
            // Id 0, which TryParse below also expects.
            var body = Build(name, type, 0, false);
            using var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Version = HttpVersion.Version20,
                VersionPolicy = HttpVersionPolicy.RequestVersionOrLower,
            };
            req.Content = new ByteArrayContent(body);
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/dns-message");
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/dns-message"));
            long start = Stopwatch.GetTimestamp();
            using var resp = await http.SendAsync(req);
            // A non-success status becomes text such as "HTTP 404".
            if (!resp.IsSuccessStatusCode) { r.Error = "HTTP " + (int)resp.StatusCode; return r; }
            var bytes = await resp.Content.ReadAsByteArrayAsync();
            if (TryParse(bytes, bytes.Length, 0, name, type, r)) r.Ms = Stopwatch.GetElapsedTime(start).TotalMilliseconds;
            else r.Error = "Unreadable reply";
        }
        catch (Exception e) { r.Error = e is TaskCanceledException or OperationCanceledException ? "No reply" : (e.InnerException ?? e).Message; }
        return r;
    }

    /// <summary>The address a DoH template points at: the template up to its
    /// first parameter.</summary>
    public static string DohUrl(string template)
    {
        int i = template.IndexOf('{');
        // A template ending in "{?dns}" loses that part; one with no brace is returned whole,
        // trimmed.
        return (i >= 0 ? template[..i] : template).Trim();
    }
}
