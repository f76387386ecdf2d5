// Stand-in for the licence vendor's client library (namespace Mint.Client) and for its licence
// and update server, neither of which can be had here. The server always refuses: no key is
// accepted, no licence is issued or verified, and there is no update to fetch. The local part does
// its real work: the 14-day trial counts from the first time the status is read in its folder.
namespace Mint.Client;

public enum LicenceState { Licensed, Trial, TrialEnded }

public enum CheckOutcome { Checked, Unreachable, Rejected }

public sealed class Licence
{
    public DateTimeOffset UpdatesUntil { get; init; }
    public DateTimeOffset? OfflineUntil { get; init; }
}

public sealed class LicenceStatus
{
    public LicenceState State { get; init; }
    public bool CanRun { get; init; }
    public string Message { get; init; } = "";
    public Licence? Licence { get; init; }
    public bool LicenceFileRejected { get; init; }
}

public sealed class ActivationResult
{
    public bool Success { get; init; }
    public string Error { get; init; } = "";
    public string Message { get; init; } = "";
    public LicenceStatus Status { get; init; } = new();
}

public sealed class CheckResult
{
    public CheckOutcome Outcome { get; init; }
    public LicenceStatus Status { get; init; } = new();
}

public sealed class UpdateInfo
{
    public string Version { get; init; } = "";
    public long Size { get; init; }
    public string Notes { get; init; } = "";
}

public sealed class UpdateCheck
{
    public UpdateInfo? Update { get; init; }
    public bool Entitled { get; init; }
    public string LatestVersion { get; init; } = "";
    public string RenewUrl { get; init; } = "";
}

public sealed class MintUnreachableException() : Exception("The licence and update server could not be reached.");

public sealed class UpdateVerificationException(string message) : Exception(message);

/// <summary>The client over one licence folder.</summary>
public sealed class MintClient(string folder)
{
    public const int TrialDays = 14;

    /// <summary>The trial's start, in Unix seconds, written once.</summary>
    string TrialFile => Path.Combine(folder, "trial");

    /// <summary>What the folder says, without asking the server.</summary>
    public LicenceStatus LocalStatus()
    {
        Directory.CreateDirectory(folder);
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (!File.Exists(TrialFile)) File.WriteAllText(TrialFile, now.ToString());
        // A start that cannot be read, or lies in the future, gives no trial at all.
        long start = long.TryParse(File.ReadAllText(TrialFile).Trim(), out var s) && s <= now ? s : 0;
        double left = TrialDays - (now - start) / 86400.0;
        return new LicenceStatus
        {
            State = left > 0 ? LicenceState.Trial : LicenceState.TrialEnded,
            CanRun = left > 0,
            Message = left > 0 ? $"{Math.Ceiling(left):0} of {TrialDays} trial days left." : "The trial has ended.",
            // No licence file can be verified here, so any that lies in the folder is rejected.
            LicenceFileRejected = Directory.EnumerateFiles(folder, "licence*").Any(),
        };
    }

    public Task<ActivationResult> ActivateAsync(string key) => Task.FromResult(new ActivationResult
    {
        Error = "key_rejected",
        Message = "The licence key was not accepted.",
        Status = LocalStatus(),
    });

    public Task<CheckResult> RefreshAsync(bool force = false) =>
        Task.FromResult(new CheckResult { Outcome = CheckOutcome.Rejected, Status = LocalStatus() });

    public Task<bool> DeactivateAsync() => Task.FromResult(false);

    public Task<UpdateCheck> CheckForUpdateAsync() => Task.FromException<UpdateCheck>(new MintUnreachableException());

    public Task<string> DownloadUpdateAsync(UpdateInfo update, IProgress<double> progress) =>
        Task.FromException<string>(new MintUnreachableException());

    public void LaunchInstaller(string path, UpdateInfo update, string silentArguments, bool closeCurrentApp) =>
        throw new NotSupportedException("There is no installer to launch here.");
}
