/*
 * Runs Program.Main with licence command-line switches and checks the exit code, the log text and
 * the licence state. A fresh data folder starts in trial with full features and exit code 0; code
 * 2 means the licence blocks the mode, and gated modes that get it leave no output behind; code 1
 * reports a failed activation or deactivation.
 */
using Mint.Client;
using Signpost.Core;
using Xunit;

namespace Signpost.Tests;

public class LicenceTests : Harness
{
    [Fact]
    public void LicenceReportsTheTrialAndItsEnd()
    {
        Assert.Equal(0, Program.Main(["--licence"]));
        Assert.Contains("Licence: Trial | full features: True", Logged);

        // Backdates the trial start by 15 × 86400 = 1,296,000 seconds, which the test expects to
        // be past the trial's end.
        File.WriteAllText(Path.Combine(Paths.LicenceDir, "trial"), (Fmt.Now - 15 * 86400L).ToString());
        string file = Path.Combine(Dir, "bench.json");

        Assert.Equal(2, Program.Main(["--licence"]));
        Assert.Equal(LicenceState.TrialEnded, Licensing.Status.State);
        Assert.Equal(2, Program.Main(["--bench", file]));
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void ActivateRefusesTheKey()
    {
        Assert.Equal(1, Program.Main(["--activate", "ABCD-EFGH-IJKL"]));
        Assert.Contains("Activate: key_rejected - The licence key was not accepted.", Logged);
        Assert.True(Licensing.Full);
    }

    [Fact]
    public void DeactivateCannotReachTheServer()
    {
        Assert.Equal(1, Program.Main(["--deactivate"]));
        Assert.Contains("Deactivate: the licence server could not be reached", Logged);
    }

    [Fact]
    public void TheDeveloperSwitchLocksTheGatedModes()
    {
        // The variable is process-wide, so the finally clears it before any later test can see it.
        Environment.SetEnvironmentVariable("SIGNPOST_DEV_EXPIRED", "1");
        try { Assert.Equal(2, Program.Main(["--export", Path.Combine(Dir, "out")])); }
        finally { Environment.SetEnvironmentVariable("SIGNPOST_DEV_EXPIRED", null); }
        Assert.False(Directory.Exists(Path.Combine(Dir, "out")));
    }
}
