/*
 * A job names one operation and the wanted DNS configuration for each adapter by id, and the
 * result reports success, rollback or refusal with a message and log lines.
 */
namespace Signpost.Core;

// Work handed to the elevated worker, and what it reports back.
public sealed class Job
{
	public string Op { get; set; } = "";
	public List<JobTarget> Targets { get; set; } = new();
}

public sealed class JobTarget
{
	public string AdapterId { get; set; } = "";
	public DnsConfig Wanted { get; set; } = new();
}

public sealed class JobResult
{
	public bool Ok { get; set; }
	public bool RolledBack { get; set; }
	public bool Declined { get; set; }
	public string Message { get; set; } = "";
	public string Resolved { get; set; } = "";
	public List<string> Log { get; set; } = new();
}
