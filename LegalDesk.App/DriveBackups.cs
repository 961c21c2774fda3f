/*
 * Runs encrypted Google Drive backups of the desk store, and verifies or restores a chosen backup,
 * for the registered Primary Owner only. Each operation first takes the single-permit gate and
 * then an operation lock from BackupTaskRegistration, and both are released in its finally block.
 * Progress goes through State, which saves the record to status.json and raises Changed. Once a
 * minute a dispatcher timer calls CheckScheduleAsync, which starts BackupNowAsync when the
 * configured frequency has passed. Dispose cancels the lifetime token; the provider and
 * authorization are then disposed either by Dispose or by the finally block of the operation that
 * is still running.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Threading;
using LegalDesk.Core;

namespace LegalDesk.App;

/// <summary>
/// Persisted as JSON in status.json; LastSize stays 0 and the timestamps stay null until an
/// operation sets them.
/// </summary>
public sealed record DriveBackupProgress(
    string State = "Not configured", DateTimeOffset? LastAttempt = null,
    DateTimeOffset? LastVerified = null, long LastSize = 0, string LastError = "",
    DateTimeOffset? LastBackupAt = null);

public sealed class DriveBackupCoordinator : IDisposable
{
    readonly DeskStore store;
    readonly DriveSettingsStore settings;
    readonly DriveAuthorization authorization;
    readonly GoogleDriveBackupProvider provider;
    readonly string statusFile;
    /// <summary>
    /// Single permit; every operation calls WaitAsync(0), so a second operation fails at once
    /// instead of queueing, and Busy is true exactly while the permit is held.
    /// </summary>
    readonly SemaphoreSlim gate = new(1, 1);
    readonly CancellationTokenSource lifetime = new();
    readonly DispatcherTimer scheduler = new() { Interval = TimeSpan.FromMinutes(1) };
    /// <summary>
    /// Scheduler ticks are skipped until this time; it starts at the default minimum, so the first
    /// tick is never held back.
    /// </summary>
    DateTimeOffset retryAfter;
    public event Action? Changed;
    public bool Busy => gate.CurrentCount == 0;
    public DriveSettingsStore Settings => settings;
    public DriveAuthorization Authorization => authorization;
    public DriveBackupProgress Progress { get; private set; }

    public DriveBackupCoordinator(
        DeskStore store, bool startScheduler = true,
        HttpMessageHandler? handler = null)
    {
        this.store = store;
        settings = new(store.DataDirectory);
        authorization = new(settings);
        provider = new(authorization.AccessTokenAsync, handler);
        statusFile = Path.Combine(settings.DirectoryPath, "status.json");
        // Progress is set before ReloadProgress because that method may apply `with` to it when no
        // status file exists; unreadable JSON becomes an attention state instead of failing
        // construction.
        try { Progress = new(); ReloadProgress(); }
        catch (JsonException)
        {
            Progress = new(State: "Attention required",
                LastError: "Backup history could not be read. Verify an existing backup before relying on its status.");
        }
        if (!startScheduler) return;
        scheduler.Tick += async (_, _) => await CheckScheduleAsync();
        scheduler.Start();
        // Runs one check once the app is idle, so an overdue backup need not wait for the first
        // one-minute tick.
        System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
            DispatcherPriority.ApplicationIdle, new Action(async () => await CheckScheduleAsync()));
    }

    private void RequirePrimaryOwner()
    {
        var owner = store.PrimaryOwner ?? throw new InvalidOperationException(
            "Complete Google-verified firm registration before connecting Drive.");
        // A null Current also fails this check, because its username then cannot equal the owner's
        // email.
        if (store.Current?.Username != owner.Email)
            throw new UnauthorizedAccessException(
                "The registered Primary Owner must sign in on the firm host to manage Google Drive backup.");
    }

    /// <summary>
    /// Merges into the current record: a null size keeps LastSize, verified stamps LastVerified
    /// with now, and LastAttempt is kept. For example, State("Protected", size: 1200, verified:
    /// true) sets LastSize to 1200 and keeps LastBackupAt unless backupAt is given.
    /// </summary>
    private void State(string state, string error = "", long? size = null,
        bool verified = false, DateTimeOffset? backupAt = null)
    {
        Progress = Progress with { State = state, LastError = error,
            LastSize = size ?? Progress.LastSize,
            LastVerified = verified ? DateTimeOffset.UtcNow : Progress.LastVerified,
            LastBackupAt = backupAt ?? Progress.LastBackupAt };
        // Writing a temp file and moving it over status.json means a crash mid-write leaves the
        // previous complete file for ReloadProgress to read.
        File.WriteAllText(statusFile + ".tmp", JsonSerializer.Serialize(Progress));
        File.Move(statusFile + ".tmp", statusFile, true);
        Changed?.Invoke();
    }

    private async Task CheckScheduleAsync()
    {
        if (Busy || lifetime.IsCancellationRequested || DateTimeOffset.UtcNow < retryAfter) return;
        try
        {
            // Re-reads status so changes made outside this instance, such as the background error
            // file, reach listeners.
            ReloadProgress();
            Changed?.Invoke();
            var config = settings.Load();
            // Same owner rule as RequirePrimaryOwner, but it returns silently so a scheduled tick
            // never throws for another signed-in user.
            if (!config.Enabled || store.Current?.Role != LocalRole.Owner ||
                store.Current.Username != store.PrimaryOwner?.Email) return;
            // With FrequencyHours 24, a backup 10 hours ago is later than now minus 24 hours and
            // is skipped; one 25 hours ago runs; no LastBackupAt always runs.
            if (Progress.LastBackupAt is { } last && last > DateTimeOffset.UtcNow.AddHours(
                -config.FrequencyHours)) return;
            await BackupNowAsync();
        }
        catch (BackupBusyException) { retryAfter = DateTimeOffset.UtcNow.AddMinutes(1); }
        catch (Exception exception)
        {
            // BackupNowAsync has already recorded the failure and set the same backoff before
            // rethrowing; this also covers exceptions thrown before its try block.
            retryAfter = DateTimeOffset.UtcNow.AddMinutes(5);
            State("Attention required", exception.Message);
        }
    }

    public async Task BackupNowAsync()
    {
        RequirePrimaryOwner();
        // Taken before the try block, so a refused or cancelled wait does not reach the finally
        // that releases the gate.
        if (!await gate.WaitAsync(0, lifetime.Token))
            throw new InvalidOperationException("A backup or recovery operation is already in progress.");
        // Temporary files this run owns; the finally block deletes whichever are still set.
        string? plain = null, unsaved = null;
        FileStream? operationLock = null;
        try
        {
            // Acquired inside the try block so the finally releases the gate even if this throws.
            operationLock = BackupTaskRegistration.AcquireOperation(store.DataDirectory);
            var config = settings.Load();
            if (config.RefreshToken.Length == 0 || config.RecoveryKey.Length == 0 ||
                config.Subject != store.PrimaryOwner!.Subject)
                throw new InvalidOperationException(
                    "Connect the Primary Owner's Drive and confirm a portable recovery key first.");
            // Only updated in memory here; the next State call persists it.
            Progress = Progress with { LastAttempt = DateTimeOffset.UtcNow };
            State("Creating consistent snapshot");
            // Never create a new encrypted generation while an earlier one is
            // still recoverable from `pending`; otherwise a crash could orphan
            // a validated upload and duplicate multi-GB transfers.
            var pending = config.Pending;
            // A recorded archive that still exists is resumed with its saved Session and no new
            // snapshot is made. A recorded archive that has gone missing is replaced with a new
            // generation.
            if (pending is null || !File.Exists(pending.Archive))
            {
                var id = Guid.NewGuid().ToString();
                var encrypted = Path.Combine(settings.DirectoryPath, "pending-" + id + ".ngldb");
                // Until Pending records it, the encrypted file is this run's own and the finally
                // block removes it, so a failed or cancelled run leaves no orphan archive.
                unsaved = encrypted;
                plain = Path.Combine(settings.DirectoryPath, "snapshot-" + id + ".zip");
                // The plain archive is inspected before encryption, and the snapshot is disposed
                // once both steps are done.
                using (var snapshot = store.OpenBackupSnapshot())
                    await Task.Run(() =>
                    {
                        snapshot.CreateCloudArchive(plain);
                        snapshot.InspectCloudArchive(plain);
                    }, lifetime.Token);
                State("Encrypting snapshot");
                await Task.Run(() => BackupEncryption.Encrypt(plain, encrypted,
                    config.RecoveryKey, lifetime.Token), lifetime.Token);
                // Validate the exact encrypted generation before it is uploaded.
                // The decrypted check file is removed immediately.
                var check = Path.Combine(settings.DirectoryPath, "check-" + id + ".zip");
                try
                {
                    // Decrypting with the same key and inspecting the result proves the file about
                    // to be uploaded can be restored.
                    await Task.Run(() => BackupEncryption.Decrypt(encrypted, check,
                        config.RecoveryKey, lifetime.Token), lifetime.Token);
                    using var snapshot = store.OpenBackupSnapshot();
                    await Task.Run(() => snapshot.InspectCloudArchive(check), lifetime.Token);
                }
                finally { if (File.Exists(check)) File.Delete(check); }
                // A null Session makes the upload start a new transfer.
                pending = new(encrypted, id, null);
                // Saving Pending before clearing unsaved hands the archive to the settings, so
                // later failures keep it for resumption instead of deleting it.
                settings.Save(settings.Load() with { Pending = pending });
                unsaved = null;
            }
            // Only the encrypted archive is needed from here on; on a resumed run plain is already
            // null.
            if (plain is not null && File.Exists(plain)) { File.Delete(plain); plain = null; }
            State("Uploading encrypted snapshot");
            var item = pending;
            // The callback records each new upload session in Pending, so a restart resumes the
            // transfer instead of sending it again.
            var uploaded = await provider.UploadAsync(
                item.Archive, store.Registration.RegistrationId, item.BackupId, item.Session,
                session => settings.Save(settings.Load() with { Pending = item with { Session = session } }),
                lifetime.Token);
            // Pending is left in place, so the next run retries this same archive.
            if (!uploaded.Verified) throw new InvalidDataException(
                "Drive did not confirm a verified backup catalog entry.");
            settings.Save(settings.Load() with { Pending = null });
            if (File.Exists(item.Archive)) File.Delete(item.Archive);
            // Protected is recorded before pruning, so a listing or delete failure afterwards
            // turns the state into Attention required even though the upload succeeded.
            State("Protected", size: uploaded.Size, verified: true,
                backupAt: DateTimeOffset.UtcNow);
            var files = await provider.ListAsync(
                store.Registration.RegistrationId, lifetime.Token);
            foreach (var old in GoogleDriveBackupProvider.ExpiredBackups(
                files, config.RetentionDays, DateTimeOffset.UtcNow))
                await provider.DeleteAsync(old, lifetime.Token);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            // Only cancellation of the lifetime token lands here; Pending is kept and nothing is
            // rethrown, so closing the app is not reported as an error.
            State("Pending upload", "The application closed or the operation was cancelled. " +
                "Reopen LegalDesk to resume the pending encrypted upload.");
        }
        catch (BackupBusyException) { throw; }
        catch (Exception exception)
        {
            // Sets the scheduler backoff, records the message and rethrows to the caller.
            retryAfter = DateTimeOffset.UtcNow.AddMinutes(5);
            State("Attention required", exception.Message);
            throw;
        }
        finally
        {
            if (plain is not null && File.Exists(plain)) File.Delete(plain);
            if (unsaved is not null && File.Exists(unsaved)) File.Delete(unsaved);
            operationLock?.Dispose();
            gate.Release();
            Changed?.Invoke();
            // If Dispose ran while this operation held the gate it skipped disposal, so disposal
            // is finished here.
            if (lifetime.IsCancellationRequested) { authorization.Dispose(); provider.Dispose(); }
        }
    }

    public async Task<IReadOnlyList<DriveBackupFile>> HistoryAsync(
        CancellationToken cancellation)
    {
        RequirePrimaryOwner();
        // Drive entries not marked Verified are left out of the history.
        return (await provider.ListAsync(store.Registration.RegistrationId, cancellation))
            .Where(file => file.Verified).ToArray();
    }

    public async Task<CloudBackupInspection> VerifyAsync(DriveBackupFile file,
        string recoveryKey, CancellationToken cancellation)
    {
        RequirePrimaryOwner();
        if (!await gate.WaitAsync(0, cancellation))
            throw new InvalidOperationException("Another backup operation is in progress.");
        var encrypted = Path.Combine(settings.DirectoryPath, "verify-" + Guid.NewGuid() + ".ngldb");
        var plain = encrypted + ".zip";
        // Called outside the try block; it releases the gate itself if the lock cannot be taken,
        // because the finally here would not run.
        var operationLock = AcquireOrReleaseGate();
        try
        {
            State("Verifying selected backup");
            await provider.DownloadAsync(file, encrypted, cancellation);
            await Task.Run(() => BackupEncryption.Decrypt(
                encrypted, plain, recoveryKey, cancellation), cancellation);
            var inspection = store.InspectCloudArchive(plain);
            // Sets LastVerified and the size from the Drive entry but leaves LastBackupAt, so the
            // schedule is unaffected.
            State("Selected backup verified", size: file.Size, verified: true);
            return inspection;
        }
        catch (Exception exception) { State("Verification failed", exception.Message); throw; }
        finally
        {
            if (File.Exists(plain)) File.Delete(plain);
            if (File.Exists(encrypted)) File.Delete(encrypted);
            gate.Release(); Changed?.Invoke();
            operationLock?.Dispose();
            if (lifetime.IsCancellationRequested) { authorization.Dispose(); provider.Dispose(); }
        }
    }

    /// <summary>Downloads and fully validates the selected encrypted restore
    /// point before closing the host and replacing the live database.</summary>
    public async Task RestoreAsync(DriveBackupFile file, string recoveryKey,
        string newPassword, Func<CloudBackupInspection, bool> confirm,
        Func<Task> stopOffice, CancellationToken cancellation)
    {
        RequirePrimaryOwner();
        // The password is checked before the gate is taken, so an invalid one fails without
        // changing any state.
        PasswordRules.Validate(newPassword);
        if (!await gate.WaitAsync(0, cancellation))
            throw new InvalidOperationException("Another backup operation is in progress.");
        var encrypted = Path.Combine(settings.DirectoryPath, "restore-" + Guid.NewGuid() + ".ngldb");
        var plain = encrypted + ".zip";
        var operationLock = AcquireOrReleaseGate();
        try
        {
            State("Validating restore point");
            await provider.DownloadAsync(file, encrypted, cancellation);
            await Task.Run(() => BackupEncryption.Decrypt(
                encrypted, plain, recoveryKey, cancellation), cancellation);
            var inspection = store.InspectCloudArchive(plain);
            // If confirm returns false the restore stops here; the finally block still deletes
            // both downloaded files.
            if (!confirm(inspection)) { State("Restore cancelled"); return; }
            // The last cancellation check: once stopOffice runs, the restore goes on to replace
            // the database.
            cancellation.ThrowIfCancellationRequested();
            await stopOffice();
            State("Restoring validated snapshot");
            store.RestoreCloudArchive(plain, newPassword);
            State("Restore completed — sign in again");
        }
        catch (Exception exception) { State("Restore failed", exception.Message); throw; }
        finally
        {
            if (File.Exists(plain)) File.Delete(plain);
            if (File.Exists(encrypted)) File.Delete(encrypted);
            gate.Release(); Changed?.Invoke();
            operationLock?.Dispose();
            if (lifetime.IsCancellationRequested) { authorization.Dispose(); provider.Dispose(); }
        }
    }

    /// <summary>
    /// Returns the operation lock, or releases the gate and rethrows, so callers that took the gate
    /// never leave it held.
    /// </summary>
    private FileStream AcquireOrReleaseGate()
    {
        try { return BackupTaskRegistration.AcquireOperation(store.DataDirectory); }
        catch { gate.Release(); throw; }
    }

    /// <summary>
    /// Replaces Progress entirely with the saved record, using defaults when it deserializes to
    /// null. Only the existence of background-error.txt is checked; it overrides State and
    /// LastError and keeps the timestamps. Invalid JSON throws JsonException to the caller.
    /// </summary>
    internal void ReloadProgress()
    {
        if (File.Exists(statusFile))
            Progress = JsonSerializer.Deserialize<DriveBackupProgress>(
                File.ReadAllText(statusFile)) ?? new DriveBackupProgress();
        if (File.Exists(Path.Combine(settings.DirectoryPath, "background-error.txt")))
            Progress = Progress with
            {
                State = "Background backup needs attention",
                LastError = "The last Windows background attempt failed. Retry Backup Now or save the schedule again after checking Drive access."
            };
    }

    public void Dispose()
    {
        scheduler.Stop();
        // Cancelling makes a running operation's awaits throw, which BackupNowAsync records as
        // Pending upload.
        lifetime.Cancel();
        // A running operation still uses the provider and authorization, so they are disposed here
        // only when no operation holds the gate; otherwise that operation's finally disposes them.
        if (!Busy) { authorization.Dispose(); provider.Dispose(); }
    }
}
