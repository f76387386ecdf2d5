using System.Net;

namespace Signpost.Core;

public static class Net
{
	// A dotted address has dots, an IPv6 has colons; requiring either rejects a bare number, which IPAddress.TryParse would otherwise accept.
	public static bool IsIp(string text, out IPAddress ip)
	{
		// IPAddress.None is only a placeholder for the out value; callers use ip only when this
		// returns true.
		ip = IPAddress.None;
		// A bare number such as "12345" parses as an address, so requiring a dot or colon rejects
		// it.
		return !string.IsNullOrWhiteSpace(text) && IPAddress.TryParse(text.Trim(), out ip) && text.Trim().Any(c => c is '.' or ':');
	}

	// Trim whitespace, so a pasted address with stray spaces matches the same address typed bare.
	public static string Normal(string text) => IsIp(text, out var ip) ? ip.ToString() : text.Trim();
}
