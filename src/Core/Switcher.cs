/*
 * Switches DNS by passing a job from this unelevated process to an elevated copy of the same
 * executable. Apply and Restore build a Job and hand it to Run, which snapshots each adapter's
 * settings, saves backups when applying, and calls Elevate. Elevate writes the job as JSON into
 * the jobs folder, starts the copy with "--helper" and waits for a ".result" file beside the job.
 * In the copy, Helper checks the path and dispatches to HelperApply or HelperRestore, which write
 * their JobResult back. Run then compares fresh reads with its snapshot to record changes and drop
 * backups that match again.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace Signpost.Core;

// Puts DNS settings on adapters by starting this program again with administrator rights
// and letting that copy make the change. Afterwards Windows is asked to resolve a test name.
//
// A change is never left half-made and never left lying around broken: if the new DNS does not
// let the PC find addresses again, the settings it had before are put back automatically.
public static class Switcher
{
    /// <summary>
    /// Set for the whole of Run and cleared in its finally block, so a second Run started meanwhile
    /// returns at once. It is volatile so threads read the latest value.
    /// </summary>
    public static volatile bool Busy;

    // ----------------------------------------------------------- apply
    public static Task<JobResult> Apply(Db db, List<AdapterInfo> adapters, DnsConfig wanted,
        string label)
    {
        // The elevated helper checks the licence again, because it is a separate process reading
        // the job from disk.
        if (!Licensing.Full)
            return Task.FromResult(new JobResult { Message = "The trial has ended. Enter a licence key to switch DNS." });
        if (adapters.Count == 0)
            return Task.FromResult(new JobResult { Message = "Choose at least one adapter." });

        // Every chosen adapter gets the same wanted configuration.
        var job = new Job
        {
            Op = "apply",
            Targets = adapters.Select(a => new JobTarget { AdapterId = a.Id, Wanted = wanted }).ToList()
        };
        // keepOriginals makes Run save each adapter's current settings as its backup before the
        // helper changes anything.
        return Run(db, job, adapters, label, keepOriginals: true);
    }

    // --------------------------------------------- put the originals back
    public static Task<JobResult> Restore(Db db, List<string>? adapterIds = null)
    {
        // A null adapterIds means every stored backup. An empty list matches none and ends with
        // the nothing-to-put-back message.
        var originals = db.Originals()
            .Where(o => adapterIds == null || adapterIds.Contains(o.AdapterId))
            .ToList();
        if (originals.Count == 0)
            return Task.FromResult(new JobResult { Ok = true, Message = "Signpost has not changed any DNS settings, so there is nothing to put back." });

        var all = Adapters.List(true);
        // Backups whose adapter is no longer listed are dropped here but stay in the job's
        // targets, so the helper reports them as missing.
        var adapters = originals
            .Select(o => all.FirstOrDefault(a => a.Id == o.AdapterId))
            .Where(a => a != null)
            .Select(a => a!)
            .ToList();

        var job = new Job
        {
            Op = "restore",
            Targets = originals.Select(o => new JobTarget { AdapterId = o.AdapterId, Wanted = o.Config }).ToList()
        };
        // keepOriginals is false so the backups are not overwritten with the settings being
        // undone.
        return Run(db, job, adapters, "Original settings", keepOriginals: false);
    }

    private static async Task<JobResult> Run(Db db, Job job, List<AdapterInfo> adapters, string label, bool keepOriginals)
    {
        if (Busy)
            return new JobResult { Message = "Another change is still under way." };
        Busy = true;
        try
        {
            var now = Fmt.Now;
            // Read before the helper runs. It serves as both the backup and the baseline for
            // detecting changes. A duplicate adapter id makes ToDictionary throw, which ends in
            // the catch below.
            var before = adapters.ToDictionary(a => a.Id, a => Adapters.ReadConfig(a.Id));
            if (keepOriginals)
                foreach (var a in adapters)
                {
                    // The backup is taken from the fresh read, not from whatever Config the
                    // caller's list held.
                    a.Config = before[a.Id];
                    db.KeepOriginal(a, now);
                }

            // Elevate blocks for up to three minutes waiting on the helper, so it runs off the
            // calling thread.
            var result = await Task.Run(() => Elevate(job));

            // Record what changed, and forget any backup that now matches what is in place.
            var originals = db.Originals().ToDictionary(o => o.AdapterId);
            foreach (var a in adapters)
            {
                var current = Adapters.ReadConfig(a.Id);
                // An entry is written only when the live settings differ from the snapshot. A
                // rollback that fully restored them leaves no entry.
                if (!current.Same(before[a.Id]))
                    db.AddChange(new Change
                    {
                        Ts = Fmt.Now, Adapter = a.Name,
                        Was = before[a.Id].Text, Now = current.Text,
                        BySignpost = true,
                        Note = result.RolledBack ? "Rolled back" : label
                    });
                // After a restore that worked, the live settings equal the backup, so it is
                // forgotten. An adapter whose restore failed keeps its backup for a later try.
                if (originals.TryGetValue(a.Id, out var o) && current.Same(o.Config))
                    db.ForgetOriginal(a.Id);
            }
            Recorder.AcceptCurrentSettings(db);
            Log.Write($"{job.Op} \"{label}\" on {string.Join(", ", adapters.Select(a => a.Name))}: " +
                      $"{(result.Ok ? "ok" : "not done")} - {result.Message}");
            foreach (var l in result.Log) Log.Write("  helper: " + l);
            return result;
        }
        catch (Exception ex)
        {
            // Any exception becomes a failed JobResult. The finally block still clears Busy.
            Log.Write("Switch: " + ex);
            return new JobResult { Message = "Something went wrong: " + ex.Message };
        }
        finally
        {
            Busy = false;
        }
    }

    // --------------------------------------------------- the elevated step

    private static JobResult Elevate(Job job)
    {
        Directory.CreateDirectory(Paths.JobsDir);
        // A fresh GUID gives each job its own file. The result path is the job path plus
        // ".result", which is exactly where Helper writes its report.
        var file = Path.Combine(Paths.JobsDir, Guid.NewGuid().ToString("N") + ".job.json");
        var result = file + ".result";
        File.WriteAllText(file, JsonSerializer.Serialize(job));
        try
        {
            // The "runas" verb shows the Windows elevation prompt and needs UseShellExecute. The
            // program restarts itself and takes the helper path.
            var psi = new ProcessStartInfo(Environment.ProcessPath!, "--helper \"" + file + "\"")
            {
                UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden
            };
            using var p = Process.Start(psi);
            // The limit is 180,000 ms, three minutes. On timeout the process is not stopped here,
            // which is why the message asks the user to check the adapter.
            if (p == null || !p.WaitForExit(180_000))
                return new JobResult { Message = "The helper did not finish. Check the adapter's settings before trying again." };
            if (!File.Exists(result))
                return new JobResult { Message = $"The helper ended without a report (code {p.ExitCode})." };
            return JsonSerializer.Deserialize<JobResult>(File.ReadAllText(result))
                   ?? new JobResult { Message = "The helper's report could not be read." };
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return new JobResult { Declined = true, Message = "You declined the Windows permission prompt, so nothing was changed." };
        }
        finally
        {
            // Both files are removed on every path, and deletion errors are ignored.
            try { File.Delete(file); File.Delete(result); } catch { }
        }
    }

    public static int Helper(string file)
    {
        var result = new JobResult();
        try
        {
            file = Path.GetFullPath(file);
            var root = Path.GetDirectoryName(file);
            // Accepts only a ".job.json" file directly inside a folder named Jobs. For example,
            // C:\Data\Jobs\ab.job.json passes and gives C:\Data as the folder handed to Paths.Use.
            if (!file.EndsWith(".job.json", StringComparison.OrdinalIgnoreCase) || root == null ||
                !Path.GetFileName(root).Equals("Jobs", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Not a Signpost job file.");
            Paths.Use(Path.GetDirectoryName(root)!);
            var job = JsonSerializer.Deserialize<Job>(File.ReadAllText(file)) ?? throw new InvalidOperationException("Empty job.");
            // Unknown operations throw, and the catch below turns them into a failed report.
            result = job.Op switch
            {
                "apply" when !Licensing.Full => new JobResult { Message = "The trial has ended. Enter a licence key to switch DNS." },
                "apply" => HelperApply(job),
                "restore" => HelperRestore(job),
                _ => throw new InvalidOperationException("Unknown job.")
            };
        }
        catch (Exception ex)
        {
            // result may hold a partly filled report from before the throw, so Ok is forced to
            // false.
            result.Ok = false;
            result.Message = "The change could not be made: " + ex.Message;
        }
        // If this write fails, Elevate finds no report and shows the exit code returned below: 0
        // on success, 1 otherwise.
        try { File.WriteAllText(file + ".result", JsonSerializer.Serialize(result)); }
        catch (Exception ex) { Log.Write("Helper report: " + ex.Message); }
        return result.Ok ? 0 : 1;
    }

    // The elevated step makes the change, then asks Windows whether it worked — and puts the
    // old settings back itself if it did not.
    private static JobResult HelperApply(Job job)
    {
        var result = new JobResult();
        var adapters = Adapters.List(true);
        // Each adapter's settings are recorded before it is changed, so RollBack can reapply them.
        var touched = new List<(AdapterInfo Adapter, DnsConfig Old)>();
        var added = new List<DohEntry>();
        var stale = new List<DohEntry>();
        var db = new Db();
        try
        {
            // Snapshot of Signpost's own earlier registrations; RollBack puts this snapshot back,
            // registering again the entries the change took back.
            var encrypted = db.GetState<List<DohEntry>>("encrypted") ?? new List<DohEntry>();

            // Undoes the encrypted-DNS step, but only once it has added or taken back entries. It
            // then reapplies every recorded old setting and returns the non-empty error texts
            // joined by spaces.
            string RollBack()
            {
                if (Adapters.EncryptedDnsSupported && (added.Count > 0 || stale.Count > 0))
                {
                    Adapters.Unencrypt(added, result.Log);
                    // Back to what was there before: the earlier entries taken back are registered again.
                    db.SetState("encrypted", encrypted.Except(stale).Concat(Adapters.Encrypt(stale, result.Log)).ToList());
                }
                var putBack = touched.Select(t => Adapters.Apply(t.Adapter, t.Old, result.Log)).Where(p => p != "").ToList();
                Adapters.Flush();
                return string.Join(" ", putBack);
            }

            // A target that cannot be changed puts back the adapters changed before it, then ends the job.
            Exception Undone(string message) { RollBack(); return new InvalidOperationException(message); }

            foreach (var target in job.Targets)
            {
                var adapter = adapters.FirstOrDefault(a => a.Id == target.AdapterId)
                              ?? throw Undone("An adapter chosen for the change is no longer there.");
                // Every address of this target is checked before the adapter is touched, so a bad
                // address only needs the earlier adapters reverted.
                foreach (var a in target.Wanted.V4.Concat(target.Wanted.V6))
                    if (!Net.IsIp(a, out _))
                        throw Undone("\"" + a + "\" is not an address.");
                // Recorded before Apply, so a failing Apply on this adapter is reverted too.
                touched.Add((adapter, Adapters.ReadConfig(adapter.Id)));
                var failed = Adapters.Apply(adapter, target.Wanted, result.Log);
                if (failed != "")
                {
                    var problems = RollBack();
                    result.RolledBack = true;
                    result.Message = failed + " The previous settings were put back." +
                                     (problems == "" ? "" : " Putting them back reported: " + problems);
                    return result;
                }
            }

            // Encrypted DNS: register the wanted servers everywhere, and take back only the
            // registrations Signpost itself made earlier. Registrations from other apps are
            // never touched.
            if (Adapters.EncryptedDnsSupported)
            {
                // Duplicate addresses across targets are reduced to the first entry for each
                // address.
                var wanted = job.Targets.SelectMany(t => t.Wanted.Doh).GroupBy(d => d.Address)
                    .Select(g => g.First()).ToList();
                // For example, with earlier entries {A,B} and wanted {B,C}, A is stale and only C
                // is registered. The saved state becomes B plus whatever registration returned.
                stale = encrypted.Where(e => wanted.All(w => w.Address != e.Address)).ToList();
                if (stale.Count > 0) Adapters.Unencrypt(stale, result.Log);
                added = Adapters.Encrypt(wanted.Where(w => encrypted.All(e => e.Address != w.Address)).ToList(), result.Log);
                db.SetState("encrypted", encrypted.Except(stale).Concat(added).ToList());
                // Warns only when servers were wanted but none ended up registered, neither new
                // nor kept.
                if (wanted.Count > 0 && added.Count == 0 && encrypted.Except(stale).Count() == 0)
                    result.Log.Add("Windows did not accept the encrypted-DNS registration; the servers are in use unencrypted.");
            }

            Adapters.Flush();
            result.Resolved = Adapters.ResolveThroughWindows(3);
            // An empty string from ResolveThroughWindows means no test name resolved.
            if (result.Resolved == "")
            {
                // Nothing resolves any more: undo it.
                var problems = RollBack();
                // Checked after the rollback. Errors from putting settings back take precedence in
                // the message over this result.
                var recovered = Adapters.ResolveThroughWindows(2);
                result.RolledBack = true;
                result.Message = "With the new settings this PC could not resolve any name, so the previous " +
                                 "settings were put back automatically." +
                                 (problems != "" ? " Putting them back reported: " + problems :
                                 recovered != "" ? " Names resolve again (" + recovered + ")." :
                                 " Names still do not resolve; the internet connection itself may be down.");
                return result;
            }
            result.Ok = true;
            result.Message = "Done. The DNS cache was emptied and a test name resolved (" + result.Resolved + ").";
            return result;
        }
        finally
        {
            // Disposed on every path, including the exceptions thrown through Undone.
            db.Dispose();
        }
    }

    private static JobResult HelperRestore(Job job)
    {
        var result = new JobResult();
        using var db = new Db();
        var originals = db.Originals().ToDictionary(o => o.AdapterId);
        var adapters = Adapters.List(true);
        var failed = new List<string>();
        var restored = 0;
        foreach (var target in job.Targets)
        {
            // Targets without a stored backup are skipped and count neither as restored nor as
            // failed.
            if (!originals.TryGetValue(target.AdapterId, out var backup)) continue;
            var adapter = adapters.FirstOrDefault(a => a.Id == target.AdapterId);
            if (adapter == null) { failed.Add(backup.Name + " is no longer on this PC."); continue; }
            var problem = Adapters.Apply(adapter, backup.Config, result.Log);
            if (problem == "") restored++;
            else failed.Add(problem);
        }

        // Unregister any encrypted-DNS servers Signpost added.
        if (Adapters.EncryptedDnsSupported)
        {
            // Every entry Signpost registered is taken back, whichever adapters were restored, and
            // the saved list is emptied.
            var added = db.GetState<List<DohEntry>>("encrypted");
            if (added != null && added.Count > 0)
            {
                Adapters.Unencrypt(added, result.Log);
                db.SetState("encrypted", new List<DohEntry>());
            }
        }

        Adapters.Flush();
        result.Resolved = Adapters.ResolveThroughWindows(2);
        // Ok needs only an absence of failures, so a job where every target was skipped still
        // counts as Ok.
        result.Ok = failed.Count == 0;
        // One restored adapter reads "1 adapter", two read "2 adapters". Zero gives "Nothing was
        // put back."
        result.Message = (restored > 0 ? $"The original DNS settings are back on {restored} adapter{(restored == 1 ? "" : "s")}." : "Nothing was put back.")
            + (failed.Count > 0 ? " " + string.Join(" ", failed) : "")
            + (result.Resolved != "" ? " A test name resolved (" + result.Resolved + ")." :
               " A test name did not resolve; the internet connection may be down.");
        return result;
    }
}
