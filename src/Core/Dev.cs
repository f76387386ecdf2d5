namespace Signpost.Core;

// Environment switches for testing.
public static class Dev
{
	// Seconds between checks in tests, never below 5 so a typo cannot hammer a DNS service.
	public static int? IntervalSec => int.TryParse(Environment.GetEnvironmentVariable("SIGNPOST_INTERVAL_SEC"), out var s) && s >= 5 ? s : null;

	// Behaves as though the licence is lapsed, to test the recorder's standing down.
	public static bool Expired => Environment.GetEnvironmentVariable("SIGNPOST_DEV_EXPIRED") == "1";

	// Measures this server instead of the adapter's and skips the connectivity probe, so a test sees the "not answering" wording without cutting the internet.
	public static string? FakeServer => Environment.GetEnvironmentVariable("SIGNPOST_FAKE_SERVER") is { Length: > 0 } s ? s : null;
}
