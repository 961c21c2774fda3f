/*
 * Registers a per-user Windows scheduled task that starts this executable with --scheduled-backup
 * for a workspace, and runs that backup when the task fires. SaveAsync holds the workspace's
 * exclusive operation lock while it writes task XML, calls schtasks.exe, obtains a
 * scheduled-backup grant and stores it in a DPAPI-protected job file; disabling revokes the grant
 * and removes the job file and task. RunAsync later reads the job file back, checks it belongs to
 * this workspace and passes the grant to the store for one Drive backup when one is due. A failed
 * run writes background-error.txt, which a later successful run deletes.
 */
using System.Diagnostics;
using System.Net.Http;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Xml.Linq;
using LegalDesk.Core;

namespace LegalDesk.App;

internal static class BackupTaskRegistration
{
    /// <summary>
    /// Hashes the upper-cased full path, so relative forms or different letter case of one folder
    /// give the same task name; only the first 16 hex characters of the SHA-256 digest are kept.
    /// </summary>
    internal static string TaskName(string data) =>
        "NextGenLegalDesk-Backup-" + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(data).ToUpperInvariant()))).Substring(0, 16);

    /// <summary>
    /// FileShare.None makes a second open of operation.lock fail with an IOException, reported as
    /// BackupBusyException; the lock lasts until the caller disposes the returned stream.
    /// </summary>
    internal static FileStream AcquireOperation(string data)
    {
        try
        {
            return new FileStream(Path.Combine(new DriveSettingsStore(data).DirectoryPath, "operation.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException) { throw new BackupBusyException(); }
    }

    internal static string CreateTaskXml(string data, string executable, string sid)
    {
        var ns = (XNamespace)"http://schemas.microsoft.com/windows/2004/02/mit/task";
        XElement Node(string name, object value) => new(ns + name, value);
        // Each daily start repeats every 15 minutes for a whole day, so the task fires around the
        // clock and RunAsync decides whether a backup is actually due.
        var repetition = Node("Repetition", new[] { Node("Interval", "PT15M"), Node("Duration", "P1D"), Node("StopAtDurationEnd", "false") });
        // The calendar trigger starts at midnight today, local time. InteractiveToken with
        // LeastPrivilege runs the task only in the signed-in user's session and without elevation,
        // and IgnoreNew skips a start while a run is still going.
        var document = Node("Task", new object[] { new XAttribute("version", "1.2"),
            Node("RegistrationInfo", Node("Description", "Owner-authorized encrypted LegalDesk Drive backups. Checks the saved schedule every 15 minutes while this Windows user is signed in.")),
            Node("Triggers", new[] { Node("CalendarTrigger", new[] { repetition, Node("StartBoundary", DateTime.Today.ToString("yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)), Node("Enabled", "true"), Node("ScheduleByDay", Node("DaysInterval", 1)) }),
                Node("LogonTrigger", new[] { Node("Enabled", "true"), Node("UserId", sid) }) }),
            Node("Principals", new XElement(ns + "Principal", new XAttribute("id", "Owner"), Node("UserId", sid), Node("LogonType", "InteractiveToken"), Node("RunLevel", "LeastPrivilege"))),
            Node("Settings", new[] { Node("MultipleInstancesPolicy", "IgnoreNew"), Node("DisallowStartIfOnBatteries", "false"), Node("StopIfGoingOnBatteries", "false"), Node("StartWhenAvailable", "true"), Node("ExecutionTimeLimit", "PT2H"), Node("Enabled", "true") }),
            new XElement(ns + "Actions", new XAttribute("Context", "Owner"), Node("Exec", new[] { Node("Command", executable), Node("Arguments", "--scheduled-backup \"" + Path.GetFullPath(data) + "\"") })) });
        // Declaring utf-16 matches the Encoding.Unicode that SaveAsync uses to write this text to
        // disk.
        return new XDocument(new XDeclaration("1.0", "utf-16", null), document).ToString();
    }

    internal static async Task SaveAsync(DeskStore store, DriveSettings config)
    {
        // Held for the whole method, so another save cannot interleave with registration or
        // removal.
        using var operation = AcquireOperation(store.DataDirectory);
        var settings = new DriveSettingsStore(store.DataDirectory);
        var jobFile = Path.Combine(settings.DirectoryPath, "job.dpapi");
        var name = TaskName(store.DataDirectory);
        if (!config.Enabled)
        {
            // The grant is revoked first, so a task that is still registered can no longer back up
            // even if a later step throws.
            store.RevokeScheduledBackup();
            settings.Save(config);
            if (File.Exists(jobFile)) File.Delete(jobFile);
            // A task that was never registered makes /Delete exit nonzero. The settings are saved
            // by then, and with the grant revoked and the job file gone a leftover task does nothing.
            try { await Schtasks("/Delete", "/TN", name, "/F"); } catch (IOException) { }
            return;
        }
        var executable = Environment.ProcessPath ?? throw new InvalidOperationException("Application executable is unavailable.");
        // A random file name in the settings directory; the finally block deletes it whether
        // registration succeeds or fails.
        var xml = Path.Combine(settings.DirectoryPath, "task-" + Guid.NewGuid().ToString("N") + ".xml");
        try
        {
            await File.WriteAllTextAsync(xml, CreateTaskXml(store.DataDirectory, executable, WindowsIdentity.GetCurrent().User!.Value), System.Text.Encoding.Unicode);
            // The task is registered before any grant is issued, so a schtasks failure leaves no
            // live grant.
            await Schtasks("/Create", "/TN", name, "/XML", xml, "/F");
            var grant = store.AuthorizeScheduledBackup();
            var job = new Job(Path.GetFullPath(store.DataDirectory), grant, DatabaseConfiguration.Protect(store.SnapshotOptions), store.SnapshotDeviceIdentity);
            // CurrentUser scope means only the same Windows user can decrypt the job, which is the
            // user the task runs as.
            var protectedJob = ProtectedData.Protect(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(job), null, DataProtectionScope.CurrentUser);
            // Writing to a temporary file and moving it over the old one avoids leaving a
            // partially written job file for RunAsync to read.
            var temporary = jobFile + ".tmp";
            await File.WriteAllBytesAsync(temporary, protectedJob);
            File.Move(temporary, jobFile, true);
            // Settings are saved last, so Enabled is stored as true only after the task and job
            // file exist.
            settings.Save(config);
        }
        catch
        {
            store.RevokeScheduledBackup();
            // The previously saved settings, not the requested config, are stored with Enabled
            // false before the exception is rethrown.
            settings.Save(settings.Load() with { Enabled = false });
            throw;
        }
        finally { if (File.Exists(xml)) File.Delete(xml); }
    }

    private static async Task Schtasks(params string[] arguments)
    {
        // The full system-folder path is used, and ArgumentList passes each value as its own
        // argument, so a workspace path with spaces stays whole.
        var start = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "schtasks.exe"))
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var value in arguments) start.ArgumentList.Add(value);
        using var process = Process.Start(start) ?? throw new IOException("Windows Task Scheduler could not start.");
        // Both streams are drained while waiting, so schtasks cannot stall on a full output pipe.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // After 30 seconds the process is killed and the wait is reported as an IOException.
        try { await process.WaitForExitAsync(timeout.Token); }
        catch (OperationCanceledException) { process.Kill(); throw new IOException("Windows Task Scheduler did not respond. The schedule was not enabled."); }
        await output; await error;
        if (process.ExitCode != 0) throw new IOException("Windows could not save the background task. Check Task Scheduler permissions; the schedule was not enabled.");
    }

    /// <summary>
    /// Returns the task's exit code: 1 for a missing workspace, a failed backup or any error; 0
    /// when scheduling is off, no backup is due, another operation holds the lock, or the backup
    /// ends Protected.
    /// </summary>
    internal static async Task<int> RunAsync(string data, HttpMessageHandler? handler = null)
    {
        data = Path.GetFullPath(data);
        if (!Directory.Exists(data)) return 1;
        var settings = new DriveSettingsStore(data);
        var jobFile = Path.Combine(settings.DirectoryPath, "job.dpapi");
        // With no job file or scheduling disabled, the run ends at once with 0.
        if (!File.Exists(jobFile) || !settings.Load().Enabled) return 0;
        try
        {
            var job = System.Text.Json.JsonSerializer.Deserialize<Job>(ProtectedData.Unprotect(await File.ReadAllBytesAsync(jobFile), null, DataProtectionScope.CurrentUser))
                ?? throw new InvalidDataException("Background configuration is unavailable.");
            // Compared case-insensitively, as Windows paths are; rejects a job file that belongs
            // to another workspace folder.
            if (!string.Equals(data, job.Workspace, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Background workspace mismatch.");
            var options = job.Database.Open();
            if (options.Provider == DatabaseProvider.SQLite && !File.Exists(Path.Combine(data, "legaldesk.sqlite")))
                throw new InvalidDataException("Background workspace is missing.");
            using var store = new DeskStore(data, options, job.Device);
            var result = await store.WithScheduledBackupAsync(job.Grant, async authorized =>
            {
                using var coordinator = new DriveBackupCoordinator(authorized, false, handler);
                var current = settings.Load();
                // With nothing pending and FrequencyHours 24, a backup 10 hours ago skips the run
                // with 0, while one 25 hours ago lets it go ahead.
                if (current.Pending is null && coordinator.Progress.LastBackupAt is { } previous &&
                    previous > DateTimeOffset.UtcNow.AddHours(-current.FrequencyHours)) return 0;
                await coordinator.BackupNowAsync();
                return coordinator.Progress.State == "Protected" ? 0 : 1;
            });
            var error = Path.Combine(settings.DirectoryPath, "background-error.txt");
            // The error note is removed only after a successful run.
            if (result == 0 && File.Exists(error)) File.Delete(error);
            return result;
        }
        catch (BackupBusyException) { return 0; }
        catch (Exception error)
        {
            // Only the exception type name is written, not its message.
            await File.WriteAllTextAsync(Path.Combine(settings.DirectoryPath, "background-error.txt"),
                DateTimeOffset.UtcNow.ToString("u") + " Background backup did not complete (" + error.GetType().Name + "). " +
                "Open Backup & recovery and retry or reconnect Drive.");
            return 1;
        }
    }

    /// <summary>
    /// Stored as JSON inside job.dpapi; Database holds the DatabaseConfiguration.Protect result
    /// that RunAsync opens again with Open.
    /// </summary>
    private sealed record Job(string Workspace, string Grant, DatabaseConfiguration Database, string Device);
}

/// <summary>
/// Another backup, verification or restore holds this workspace's operation lock.
/// </summary>
public sealed class BackupBusyException() : IOException("Another backup or recovery is running for this workspace. Try again when it finishes.");
