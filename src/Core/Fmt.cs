/*
 * Turns milliseconds, byte counts, second counts and Unix timestamps into short display strings in
 * local time, with a dash for NaN or unset values.
 */
namespace Signpost.Core;

// One place for how numbers and times read to a person.
public static class Fmt
{
	/// <summary>
	/// Fewer decimals as the value grows: 3.456 reads "3.46 ms", 45.6 reads "45.6 ms" and 250.4
	/// reads "250 ms".
	/// </summary>
	public static string Ms(double ms) => double.IsNaN(ms) ? "–" : ms switch { >= 100 => $"{ms:0} ms", >= 10 => $"{ms:0.0} ms", _ => $"{ms:0.00} ms" };

	public static string Size(double bytes)
	{
		if (double.IsNaN(bytes)) return "–";
		var units = new[] { "B", "KB", "MB", "GB", "TB" };
		int u = 0;
		// Divides by 1024 until below it or at TB, so 1536 becomes "1.5 KB", while plain bytes and
		// values from 100 up show no decimal.
		while (bytes >= 1024 && u < units.Length - 1) { bytes /= 1024; u++; }
		return bytes.ToString(u == 0 || bytes >= 100 ? "0" : "0.0") + " " + units[u];
	}

	public static string Span(long seconds)
	{
		var t = TimeSpan.FromSeconds(Math.Max(0, seconds));
		return t.TotalDays >= 1 ? $"{(int)t.TotalDays}d {t.Hours}h" :
		t.TotalHours >= 1 ? $"{t.Hours}h {t.Minutes}m" :
		t.TotalMinutes >= 1 ? $"{t.Minutes}m" : $"{t.Seconds}s";
	}

	/// <summary>
	/// Cuts to whole minutes: 3725 seconds becomes 3720 and reads "1h 2m ago".
	/// </summary>
	public static string Ago(long seconds) => seconds < 60 ? "just now" : Span(seconds / 60 * 60) + " ago";

	public static string When(long ts, long now)
	{
		if (ts <= 0) return "–";
		var d = Local(ts);
		var today = Local(now).Date;
		if (d.Date == today) return d.ToString("HH:mm");
		if (d.Date == today.AddDays(-1)) return "Yesterday " + d.ToString("HH:mm");
		if (d.Date > today.AddDays(-7)) return d.ToString("ddd HH:mm");
		return d.ToString(d.Year == today.Year ? "d MMM HH:mm" : "d MMM yyyy");
	}

	public static string Full(long ts) => ts <= 0 ? "–" : Local(ts).ToString("ddd d MMM yyyy, HH:mm");

	public static DateTime Local(long unix) => DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime;

	public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}
