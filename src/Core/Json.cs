/*
 * Record types that Recorder writes to the database and the dashboard reads back (incidents, DNS
 * changes, the live snapshot and alerts), plus the serializer options they share.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Signpost.Core;

public sealed class Incident
{
	public long Id { get; set; }
	public long Start { get; set; }
	public long End { get; set; }
	/// <summary>
	/// Recorder closes the open incident on an "ok" reading, or when the server or the offline
	/// state changes, before it starts another.
	/// </summary>
	public bool Open { get; set; }
	public int Samples { get; set; }
	/// <summary>
	/// Set once the incident reaches the trouble threshold, even when trouble alerts are off, so
	/// one incident alerts at most once.
	/// </summary>
	public bool Alerted { get; set; }

	/// <summary>
	/// The status that opened the incident; a later "fail" reading raises a "slow" incident to
	/// "fail".
	/// </summary>
	public string Kind { get; set; } = "";
	public string Server { get; set; } = "";
	public string Service { get; set; } = "";
	/// <summary>
	/// Replaced only by a larger real reading, so an incident with no answered cached lookup stays
	/// NaN.
	/// </summary>
	public double WorstMs { get; set; } = double.NaN;
}

public sealed class Change
{
	public long Ts { get; set; }
	public bool BySignpost { get; set; }

	public string Adapter { get; set; } = "";
	public string Was { get; set; } = "";
	public string Now { get; set; } = "";
	public string Note { get; set; } = "";
}

public sealed class Snapshot
{
	public long Ts { get; set; }
	public int Pid { get; set; }
	public long LastCheck { get; set; }
	public bool Checking { get; set; }
	/// <summary>
	/// Uses the retry delay after a fail, slow or offline reading and the normal interval
	/// otherwise.
	/// </summary>
	public long NextCheck { get; set; }

	public string Adapter { get; set; } = "";
	public string AdapterId { get; set; } = "";
	public string Server { get; set; } = "";
	public string Service { get; set; } = "";
	public double LastMs { get; set; } = double.NaN;
	public string Status { get; set; } = "";
}

public sealed class AlertRow
{
	public long Id { get; set; }
	public long Ts { get; set; }

	public string Key { get; set; } = "";
	public string Title { get; set; } = "";
	public string Message { get; set; } = "";
	public string Page { get; set; } = "";
}

public static class Json
{
	// WriteIndented keeps stored JSON readable if anyone opens it; the allow flag is needed because NaN is stored as the "not measured" sentinel,
	// and a plain serializer refuses it.
	public static readonly JsonSerializerOptions Options = new() { WriteIndented = true, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };
}
