namespace Signpost.Core;

/// <summary>What the user can set.</summary>
public sealed class Settings
{
    /// <summary>Seconds between quiet background checks.</summary>
    public int IntervalSec => Dev.IntervalSec ?? 300;
    /// <summary>Seconds between checks while there is trouble: at most a
    /// minute.</summary>
    public int RetrySec => Dev.IntervalSec == null ? 60 : Math.Min(Dev.IntervalSec.Value, 60);
    public bool TroubleOn { get; set; } = true;
    public bool ChangeOn { get; set; } = true;
    /// <summary>Answers slower than this count as a problem.</summary>
    public int SlowMs { get; set; } = 300;
    public int TroubleMin { get; set; } = 3;
    /// <summary>"system", "light" or "dark".</summary>
    public string Theme { get; set; } = "system";
}
