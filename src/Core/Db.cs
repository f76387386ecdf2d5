/*
 * Keeps the app's state in one SQLite file reached through one shared connection. Every statement
 * goes through Cmd, and runs under the _gate lock via Exec, Scalar or Query. Values go in with
 * bools stored as 0/1 and NaN or null stored as NULL, and D turns NULL back into NaN when reading.
 * Batch and a few methods hold the same lock across several statements. Because C# locks are
 * re-entrant, the inner Exec and Scalar calls on the same thread still go through.
 */
using System.IO;
using Microsoft.Data.Sqlite;

namespace Signpost.Core;

/// <summary>
/// All of Signpost's stored state, in one SQLite file. One row of settings, one row per saved
/// sweep, the sample history, the incident and change logs, and what Signpost remembers
/// about adapters it has changed.
/// </summary>
public sealed class Db : IDisposable
{
    /// <summary>
    /// One connection, opened in the constructor and used by every method, so all access has to be
    /// serialized through _gate.
    /// </summary>
    private readonly SqliteConnection _c;
    /// <summary>
    /// Guards _c; every statement runs while holding it, and multi-step methods take it once around
    /// all their steps.
    /// </summary>
    private readonly object _gate = new();

    public Db()
    {
        // The data directory has to exist before SQLite can create the database file inside it.
        Paths.EnsureDataDir();
        _c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Paths.DbFile }.ToString());
        _c.Open();
        // WAL lets readers proceed while a write is in progress. busy_timeout makes a locked
        // database wait up to 5000 ms before failing instead of failing at once.
        Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=5000;");
        // CREATE TABLE IF NOT EXISTS makes this safe to run on every start: existing tables and
        // their rows are left as they are.
        Exec("""
            CREATE TABLE IF NOT EXISTS state (key TEXT PRIMARY KEY, value TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS custom (id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL, v4 TEXT NOT NULL DEFAULT '', v6 TEXT NOT NULL DEFAULT '', doh TEXT NOT NULL DEFAULT '');
            CREATE TABLE IF NOT EXISTS runs (id INTEGER PRIMARY KEY AUTOINCREMENT, ts INTEGER NOT NULL, adapter TEXT NOT NULL DEFAULT '', network TEXT NOT NULL DEFAULT '', cancelled INTEGER NOT NULL DEFAULT 0);
            CREATE TABLE IF NOT EXISTS results (run_id INTEGER NOT NULL, key TEXT NOT NULL, name TEXT NOT NULL, category TEXT NOT NULL, address TEXT NOT NULL, in_use INTEGER NOT NULL,
                cached_med REAL, cached_p95 REAL, cached_avg REAL, uncached_med REAL, uncached_p95 REAL, uncached_avg REAL,
                sent INTEGER NOT NULL, answered INTEGER NOT NULL, doh INTEGER NOT NULL, dnssec INTEGER NOT NULL, fake INTEGER NOT NULL, rank INTEGER NOT NULL, PRIMARY KEY (run_id, key));
            CREATE TABLE IF NOT EXISTS samples (ts INTEGER PRIMARY KEY, server TEXT NOT NULL, service TEXT NOT NULL, sent INTEGER NOT NULL, failed INTEGER NOT NULL, cached REAL, uncached REAL, status TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS incidents (id INTEGER PRIMARY KEY AUTOINCREMENT, start_ts INTEGER NOT NULL, end_ts INTEGER NOT NULL, open INTEGER NOT NULL DEFAULT 1, kind TEXT NOT NULL,
                server TEXT NOT NULL, service TEXT NOT NULL, worst REAL, samples INTEGER NOT NULL DEFAULT 1, alerted INTEGER NOT NULL DEFAULT 0);
            CREATE TABLE IF NOT EXISTS changes (id INTEGER PRIMARY KEY AUTOINCREMENT, ts INTEGER NOT NULL, adapter TEXT NOT NULL, was TEXT NOT NULL, now TEXT NOT NULL, by_signpost INTEGER NOT NULL, note TEXT NOT NULL DEFAULT '');
            CREATE TABLE IF NOT EXISTS originals (adapter_id TEXT PRIMARY KEY, name TEXT NOT NULL, config TEXT NOT NULL, ts INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS profiles (id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL, body TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS alerts (id INTEGER PRIMARY KEY AUTOINCREMENT, ts INTEGER NOT NULL, key TEXT NOT NULL, title TEXT NOT NULL, message TEXT NOT NULL, page TEXT NOT NULL DEFAULT '', shown INTEGER NOT NULL DEFAULT 0);
            """);
    }

    public void Dispose() => _c.Dispose();

    // ---------- plumbing ----------

    private SqliteCommand Cmd(string sql, params (string name, object? value)[] args)
    {
        // Builds the command without locking; Exec, Scalar and Query take _gate before calling
        // this.
        var cmd = _c.CreateCommand();
        cmd.CommandText = sql;
        // Maps values SQLite cannot hold directly: true/false become 1/0, and NaN and null become
        // NULL, so a missing timing reads back through D as NaN.
        foreach (var (name, value) in args)
            cmd.Parameters.AddWithValue(name, value switch
            {
                bool b => b ? 1 : 0,
                double d when double.IsNaN(d) => DBNull.Value,
                null => DBNull.Value,
                _ => value
            });
        return cmd;
    }

    private void Exec(string sql, params (string name, object? value)[] args)
    {
        // Locks per statement; Batch holds the same lock around a whole group of Exec calls.
        lock (_gate)
        {
            using var cmd = Cmd(sql, args);
            cmd.ExecuteNonQuery();
        }
    }

    private long Scalar(string sql, params (string name, object? value)[] args)
    {
        lock (_gate)
        {
            using var cmd = Cmd(sql, args);
            // Returns 0 when the result is NULL or not an integer, which is why the queries that
            // use it wrap their value in coalesce(..., 0).
            return cmd.ExecuteScalar() is long n ? n : 0;
        }
    }

    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> map, params (string name, object? value)[] args)
    {
        // The reader is drained fully inside the lock; the mapped list is returned after the
        // reader and command are disposed.
        var list = new List<T>();
        lock (_gate)
        {
            using var cmd = Cmd(sql, args);
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(map(r));
        }
        return list;
    }

    /// <summary>
    /// Reverses the NaN-to-NULL mapping in Cmd, so optional numbers survive a save and load.
    /// </summary>
    private static double D(SqliteDataReader r, int i) => r.IsDBNull(i) ? double.NaN : r.GetDouble(i);

    /// <summary>
    /// Runs the work inside one transaction: committed together, or rolled back if anything throws.
    /// The lock is held throughout, so no other query runs in between.
    /// </summary>
    private void Batch(Action work)
    {
        // Holding the lock here keeps statements from other threads out of the open transaction.
        // The re-entrant lock still lets work's own Exec calls through.
        lock (_gate)
        {
            Exec("BEGIN");
            // On any exception the whole batch is undone and the original exception is rethrown to
            // the caller.
            try { work(); Exec("COMMIT"); }
            catch { Exec("ROLLBACK"); throw; }
        }
    }

    // ---------- state ----------

    public void SetState<T>(string key, T value) =>
        Exec("INSERT INTO state (key, value) VALUES (@k, @v) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
            ("@k", key), ("@v", System.Text.Json.JsonSerializer.Serialize(value, Json.Options)));

    public T? GetState<T>(string key) where T : class
    {
        // Read and parse happen inside one lock so the value cannot change between them.
        lock (_gate)
        {
            using var cmd = Cmd("SELECT value FROM state WHERE key = @k", ("@k", key));
            // A missing key yields null rather than throwing.
            if (cmd.ExecuteScalar() is not string raw) return null;
            // Stored JSON that no longer fits T, such as after the shape of T changes, is treated
            // the same as a missing key.
            try { return System.Text.Json.JsonSerializer.Deserialize<T>(raw, Json.Options); }
            catch { return null; }
        }
    }

    /// <summary>
    /// Falls back to a default Settings when nothing is stored or the stored JSON cannot be read.
    /// </summary>
    public Settings LoadSettings() => GetState<Settings>("settings") ?? new Settings();

    public void SaveSettings(Settings s) => SetState("settings", s);

    // ---------- custom services ----------

    public List<Service> Custom() => Query(
        "SELECT id, name, v4, v6, doh FROM custom ORDER BY name",
        r => new Service
        {
            Key = "custom:" + r.GetInt64(0), Name = r.GetString(1), Provider = r.GetString(1),
            Category = "custom", Description = "Added by you.",
            V4 = Split(r.GetString(2)), V6 = Split(r.GetString(3)), Doh = r.GetString(4)
        });

    private static List<string> Split(string s) =>
        s.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    public void SaveCustom(long id, string name, List<string> v4, List<string> v6, string doh)
    {
        // Id 0 means a new row. Any other id updates that row, and an id that does not exist
        // changes nothing.
        if (id == 0)
            Exec("INSERT INTO custom (name, v4, v6, doh) VALUES (@n, @4, @6, @d)",
                ("@n", name), ("@4", string.Join(",", v4)), ("@6", string.Join(",", v6)), ("@d", doh));
        else
            Exec("UPDATE custom SET name = @n, v4 = @4, v6 = @6, doh = @d WHERE id = @id",
                ("@n", name), ("@4", string.Join(",", v4)), ("@6", string.Join(",", v6)), ("@d", doh), ("@id", id));
    }

    public void DeleteCustom(long id) => Exec("DELETE FROM custom WHERE id = @id", ("@id", id));

    // ---------- saved sweeps ----------

    public long SaveRun(long ts, string adapter, string network, bool cancelled, List<Result> results)
    {
        // Filled in inside the Batch closure, since the lambda cannot return a value.
        var id = 0L;
        // The run row and all its result rows commit together. If any insert throws, the run is
        // rolled back as well and the exception propagates instead of returning.
        Batch(() =>
        {
            // The trailing SELECT returns the rowid just inserted on this connection; each result
            // row is keyed by it.
            id = Scalar("INSERT INTO runs (ts, adapter, network, cancelled) VALUES (@t, @a, @n, @c); SELECT last_insert_rowid();",
                ("@t", ts), ("@a", adapter), ("@n", network), ("@c", cancelled));
            // Results are keyed by (run_id, key), so two results with the same Key in one list
            // make the insert throw and roll back the whole run.
            foreach (var r in results)
                Exec("""
                    INSERT INTO results (run_id, key, name, category, address, in_use, cached_med, cached_p95, cached_avg, uncached_med, uncached_p95, uncached_avg, sent, answered, doh, dnssec, fake, rank)
                    VALUES (@run, @key, @name, @cat, @addr, @use, @cm, @cp, @ca, @um, @up, @ua, @sent, @ans, @doh, @sec, @fake, @rank)
                    """,
                    ("@run", id), ("@key", r.Key), ("@name", r.Name), ("@cat", r.Category), ("@addr", r.Address),
                    ("@use", r.InUse), ("@cm", r.CachedMed), ("@cp", r.CachedP95), ("@ca", r.CachedAvg),
                    ("@um", r.UncachedMed), ("@up", r.UncachedP95), ("@ua", r.UncachedAvg),
                    ("@sent", r.Sent), ("@ans", r.Answered), ("@doh", r.Doh), ("@sec", r.Dnssec),
                    ("@fake", r.Fake), ("@rank", r.Rank));
        });
        // The new run's id, assigned inside the batch.
        return id;
    }

    /// <summary>
    /// Newest first. Services counts that run's result rows, and Best is the name of its rank-1
    /// result, or an empty string if none has rank 1.
    /// </summary>
    public List<RunRow> Runs() => Query(
        """
        SELECT r.id, r.ts, r.adapter, r.network, r.cancelled, (SELECT count(*) FROM results x WHERE x.run_id = r.id),
               coalesce((SELECT name FROM results x WHERE x.run_id = r.id AND x.rank = 1), '')
        FROM runs r ORDER BY r.ts DESC
        """,
        r => new RunRow
        {
            Id = r.GetInt64(0), Ts = r.GetInt64(1), Adapter = r.GetString(2), Network = r.GetString(3),
            Cancelled = r.GetInt64(4) != 0, Services = (int)r.GetInt64(5), Best = r.GetString(6)
        });

    /// <summary>
    /// Rows come back in rank order. Timing columns stored as NULL come back as NaN through D.
    /// </summary>
    public List<Result> Results(long runId) => Query(
        """
        SELECT run_id, key, name, category, address, in_use, cached_med, cached_p95, cached_avg, uncached_med, uncached_p95, uncached_avg, sent, answered, doh, dnssec, fake, rank
        FROM results WHERE run_id = @r ORDER BY rank
        """,
        r => new Result
        {
            RunId = r.GetInt64(0), Key = r.GetString(1), Name = r.GetString(2), Category = r.GetString(3), Address = r.GetString(4),
            InUse = r.GetInt64(5) != 0, CachedMed = D(r, 6), CachedP95 = D(r, 7), CachedAvg = D(r, 8),
            UncachedMed = D(r, 9), UncachedP95 = D(r, 10), UncachedAvg = D(r, 11),
            Sent = (int)r.GetInt64(12), Answered = (int)r.GetInt64(13), Doh = (int)r.GetInt64(14),
            Dnssec = (int)r.GetInt64(15), Fake = (int)r.GetInt64(16), Rank = (int)r.GetInt64(17)
        },
        ("@r", runId));

    /// <summary>
    /// Skips cancelled runs and returns 0 when there is no completed run, so 0 means none.
    /// </summary>
    public long LatestRun() => Scalar("SELECT coalesce((SELECT id FROM runs WHERE cancelled = 0 ORDER BY ts DESC LIMIT 1), 0)");

    /// <summary>
    /// Result rows are deleted before their run. The two deletes are separate statements, not one
    /// transaction.
    /// </summary>
    public void DeleteRun(long id)
    {
        // Removes the run's results, which are tied to it by run_id.
        Exec("DELETE FROM results WHERE run_id = @id", ("@id", id));
        // Removes the run row itself.
        Exec("DELETE FROM runs WHERE id = @id", ("@id", id));
    }

    // ---------- samples ----------

    public void AddSample(Sample s) => Exec(
        "INSERT OR REPLACE INTO samples (ts, server, service, sent, failed, cached, uncached, status) VALUES (@t, @srv, @svc, @n, @f, @c, @u, @st)",
        ("@t", s.Ts), ("@srv", s.Server), ("@svc", s.Service), ("@n", s.Sent), ("@f", s.Failed), ("@c", s.Cached), ("@u", s.Uncached), ("@st", s.Status));

    /// <summary>
    /// Both ends are inclusive, and rows come oldest first.
    /// </summary>
    public List<Sample> Samples(long from, long to) => Query(
        "SELECT ts, server, service, sent, failed, cached, uncached, status FROM samples WHERE ts >= @a AND ts <= @b ORDER BY ts",
        r => new Sample
        {
            Ts = r.GetInt64(0), Server = r.GetString(1), Service = r.GetString(2),
            Sent = (int)r.GetInt64(3), Failed = (int)r.GetInt64(4),
            Cached = D(r, 5), Uncached = D(r, 6), Status = r.GetString(7)
        },
        ("@a", from), ("@b", to));

    /// <summary>
    /// Finds the newest ts, then reads from there to a far-off upper bound, which returns just that
    /// row. On an empty table the first query gives 0, nothing matches, and the result is null.
    /// </summary>
    public Sample? LastSample() => Samples(Scalar("SELECT coalesce(max(ts), 0) FROM samples"), long.MaxValue / 2).LastOrDefault();

    // ---------- incidents ----------

    public Incident? OpenIncident() => Incidents("open = 1", 1).FirstOrDefault();

    /// <summary>Incidents that ended at or after <paramref name="from"/>, newest first.</summary>
    public List<Incident> Incidents(long from) => Incidents($"end_ts >= {from}", 500);

    /// <summary>
    /// where and limit are pasted into the SQL text. The public callers pass a fixed clause or a
    /// long, so only their values vary. Results are ordered by start_ts descending.
    /// </summary>
    private List<Incident> Incidents(string where, int limit) => Query(
        $"""
        SELECT id, start_ts, end_ts, open, kind, server, service, worst, samples, alerted FROM incidents WHERE {where} ORDER BY start_ts DESC LIMIT {limit}
        """,
        r => new Incident
        {
            Id = r.GetInt64(0), Start = r.GetInt64(1), End = r.GetInt64(2), Open = r.GetInt64(3) != 0,
            Kind = r.GetString(4), Server = r.GetString(5), Service = r.GetString(6),
            WorstMs = D(r, 7), Samples = (int)r.GetInt64(8), Alerted = r.GetInt64(9) != 0
        });

    /// <summary>
    /// A new incident starts open, with end equal to start, one sample, and alerted left at its
    /// default of 0. The call returns the new row id.
    /// </summary>
    public long StartIncident(Incident i) =>
        Scalar("""
            INSERT INTO incidents (start_ts, end_ts, open, kind, server, service, worst, samples) VALUES (@s, @s, 1, @k, @srv, @svc, @w, 1); SELECT last_insert_rowid();
            """, ("@s", i.Start), ("@k", i.Kind), ("@srv", i.Server), ("@svc", i.Service), ("@w", i.WorstMs));

    /// <summary>
    /// Rewrites every changing field of the row with Id. Start, server and service are never
    /// changed after StartIncident.
    /// </summary>
    public void UpdateIncident(Incident i) => Exec(
        "UPDATE incidents SET end_ts = @e, open = @o, kind = @k, worst = @w, samples = @n, alerted = @a WHERE id = @id",
        ("@e", i.End), ("@o", i.Open), ("@k", i.Kind), ("@w", i.WorstMs), ("@n", i.Samples), ("@a", i.Alerted), ("@id", i.Id));

    // ---------- changes ----------

    public void AddChange(Change c) => Exec(
        "INSERT INTO changes (ts, adapter, was, now, by_signpost, note) VALUES (@t, @a, @w, @n, @b, @note)",
        ("@t", c.Ts), ("@a", c.Adapter), ("@w", c.Was), ("@n", c.Now), ("@b", c.BySignpost), ("@note", c.Note));

    /// <summary>
    /// Ordered by id rather than ts, so insertion order decides which rows are newest.
    /// </summary>
    public List<Change> Changes(int limit = 200) => Query(
        $"SELECT ts, adapter, was, now, by_signpost, note FROM changes ORDER BY id DESC LIMIT {limit}",
        r => new Change { Ts = r.GetInt64(0), Adapter = r.GetString(1), Was = r.GetString(2), Now = r.GetString(3), BySignpost = r.GetInt64(4) != 0, Note = r.GetString(5) });

    // ---------- sizes for the log page ----------

    public (long samples, long first, long runs) Totals() => (
        Scalar("SELECT count(*) FROM samples"),
        Scalar("SELECT coalesce(min(ts), 0) FROM samples"),
        Scalar("SELECT count(*) FROM runs"));

    // ---------- what Signpost remembers about adapters it changed ----------

    public List<Original> Originals() => Query(
        "SELECT adapter_id, name, config, ts FROM originals ORDER BY name",
        r => new Original
        {
            AdapterId = r.GetString(0), Name = r.GetString(1),
            Config = System.Text.Json.JsonSerializer.Deserialize<DnsConfig>(r.GetString(2)) ?? new DnsConfig(),
            Ts = r.GetInt64(3)
        });

    /// <summary>
    /// Keep an adapter's configuration from before the first change, so it can be put back later.
    /// Written only once per adapter - a second write would record a Signpost setting as the original.
    /// </summary>
    public bool KeepOriginal(AdapterInfo a, long ts)
    {
        // The existence check and the insert share one lock, so two calls on this instance cannot
        // both see no row and both insert.
        lock (_gate)
        {
            // Returns false when the adapter already has a stored original, so an earlier setting
            // is never overwritten.
            if (Scalar("SELECT count(*) FROM originals WHERE adapter_id = @id", ("@id", a.Id)) > 0) return false;
            // Config is serialized with default JSON options, matching the default-options read in
            // Originals.
            Exec("INSERT INTO originals (adapter_id, name, config, ts) VALUES (@id, @n, @c, @t)",
                ("@id", a.Id), ("@n", a.Name), ("@c", System.Text.Json.JsonSerializer.Serialize(a.Config)), ("@t", ts));
            return true;
        }
    }

    /// <summary>
    /// Once removed, the next KeepOriginal for this adapter stores whatever configuration the
    /// adapter has then.
    /// </summary>
    public void ForgetOriginal(string adapterId) => Exec("DELETE FROM originals WHERE adapter_id = @id", ("@id", adapterId));

    // ---------- profiles ----------

    public List<Profile> Profiles() => Query(
        "SELECT id, name, body FROM profiles ORDER BY name",
        r =>
        {
            // The body JSON supplies every field, and a null result falls back to an empty
            // Profile.
            var p = System.Text.Json.JsonSerializer.Deserialize<Profile>(r.GetString(2)) ?? new Profile();
            // The id and name columns override whatever the body holds, so the columns are the
            // authoritative copy.
            p.Id = r.GetInt64(0); p.Name = r.GetString(1);
            return p;
        });

    public void SaveProfile(Profile p)
    {
        // Id 0 inserts a new row. The insert does not write the new id back to p; it shows up only
        // when Profiles reads the row.
        if (p.Id == 0)
            Exec("INSERT INTO profiles (name, body) VALUES (@n, @b)", ("@n", p.Name), ("@b", System.Text.Json.JsonSerializer.Serialize(p)));
        else
            Exec("UPDATE profiles SET name = @n, body = @b WHERE id = @id", ("@n", p.Name), ("@b", System.Text.Json.JsonSerializer.Serialize(p)), ("@id", p.Id));
    }

    /// <summary>
    /// Deleting an id that does not exist changes nothing.
    /// </summary>
    public void DeleteProfile(long id) => Exec("DELETE FROM profiles WHERE id = @id", ("@id", id));

    // ---------- alerts ----------

    /// <summary>Queues an alert to be shown; <see cref="TakeUnshownAlerts"/> picks it up.</summary>
    public void AddAlert(long ts, string key, string title, string message, string page) => Exec(
        "INSERT INTO alerts (ts, key, title, message, page) VALUES (@ts, @k, @t, @m, @p)",
        ("@ts", ts), ("@k", key), ("@t", title), ("@m", message), ("@p", page));

    public List<AlertRow> TakeUnshownAlerts()
    {
        // The read and the marking share one lock, so an AddAlert on this instance cannot land
        // between them and be marked shown without having been returned.
        lock (_gate)
        {
            // Oldest first, in insertion order.
            var shown = Query("SELECT id, ts, key, title, message, page FROM alerts WHERE shown = 0 ORDER BY id",
                r => new AlertRow { Id = r.GetInt64(0), Ts = r.GetInt64(1), Key = r.GetString(2), Title = r.GetString(3), Message = r.GetString(4), Page = r.GetString(5) });
            // Marks everything up to the last id returned. Ids only grow, so this covers exactly
            // the rows just read. For example, reading ids 4, 5 and 7 marks every row with id at
            // or below 7.
            if (shown.Count > 0) Exec("UPDATE alerts SET shown = 1 WHERE id <= @id", ("@id", shown[^1].Id));
            // Each alert is returned once; the next call returns only alerts added after this one.
            return shown;
        }
    }

    /// <summary>
    /// Static because it reads the file on disk rather than going through the connection.
    /// </summary>
    public static long FileSize()
    {
        // Returns 0 when the file is missing or cannot be read. With WAL on, recent writes can sit
        // in the separate -wal file, which this size does not include.
        try { return new FileInfo(Paths.DbFile).Length; } catch { return 0; }
    }
}
