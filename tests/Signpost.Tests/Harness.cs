using Signpost.Core;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Signpost.Tests;

/// <summary>Each test works in a data folder of its own; Paths and Licensing are process-wide, so
/// the tests run one at a time.</summary>
public abstract class Harness : IDisposable
{
    /// <summary>dnsmasq, started by tests/run; and a loopback address where nothing listens.</summary>
    protected const string Dns = "127.0.0.53", Silent = "127.0.0.54";

    protected readonly string Dir = Directory.CreateTempSubdirectory("signpost-").FullName;

    protected Harness()
    {
        Paths.Use(Dir);
        Licensing.Reload();
    }

    protected static string Logged => File.Exists(Paths.LogFile) ? File.ReadAllText(Paths.LogFile) : "";

    /// <summary>A custom service at the given address, as the Services page saves it.</summary>
    protected static string Custom(string address, string name = "Local")
    {
        using var db = new Db();
        db.SaveCustom(0, name, [address], [], "");
        return db.Custom().Last().Key;
    }

    public virtual void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Dir, true); } catch { }
    }
}
