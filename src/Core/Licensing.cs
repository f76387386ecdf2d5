using Mint.Client;

namespace Signpost.Core;

/// <summary>The licence as the program sees it: the client over the data folder, and the last
/// status it gave, read afresh while that is a trial so that the trial's end is seen.</summary>
public static class Licensing
{
    static volatile LicenceStatus? _status;

    public static MintClient Client => new(Paths.LicenceDir);

    public static LicenceStatus Status =>
        _status is { State: not LicenceState.Trial } known ? known : _status = Client.LocalStatus();

    /// <summary>Raised after Set, so the pages showing the licence render again.</summary>
    public static event Action? Changed;

    public static void Reload() => _status = Client.LocalStatus();

    public static void Set(LicenceStatus status)
    {
        _status = status;
        Changed?.Invoke();
    }

    /// <summary>Every gated job reads this: the status lets the program run and the developer switch
    /// does not say the licence has lapsed.</summary>
    public static bool Full => Status.CanRun && !Dev.Expired;

    public static string ShortLabel(LicenceStatus status) => status.State switch
    {
        LicenceState.Licensed => "Licensed",
        LicenceState.Trial => "Trial",
        _ => "Trial ended",
    };

    public static string Version => typeof(Licensing).Assembly.GetName().Version?.ToString(3) ?? "";

    public static UpdateInfo? PendingUpdate { get; set; }

    public const string StoreUrl = "https://signpost.example/buy";
    public const string ManageUrl = "https://signpost.example/account";
}
