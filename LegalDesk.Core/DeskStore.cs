/*
 * Keeps a law firm's records in one database connection: SQLite by default, whose schema it
 * migrates step by step up to user_version 6, or a server database that ServerSchema prepares. A
 * signed-in session, checked again by Require on most public members, controls access through the
 * account's role, its access mode and per-module permission maps kept as settings rows. Generic
 * List and Save handle the Catalog modules, and each change writes an audit row in the same
 * transaction. Document files sit beside the database, verified by SHA-256, and are packed into
 * zip backups that Restore validates before swapping directories. Licences, trial periods and
 * registration credentials live in a sibling ".licensing" folder and are checked against an
 * embedded ECDsa public key and a registration server.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using System.Data.Common;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LegalDesk.Core;

/// <summary>
/// Each instance owns one open connection, the signed-in session, in-memory failed-login counters
/// and the temporary view folders it created. Several operations build further DeskStore instances
/// on temporary folders, which makes those folders migrate to the current schema. Dispose closes
/// the connection and removes the view folders.
/// </summary>
public sealed class DeskStore : IDeskService, IDisposable
{
    /// <summary>
    /// Opened in the constructor and kept for the instance's lifetime; Restore closes it only while
    /// the data directory is swapped, then reopens it on the new files.
    /// </summary>
    private readonly DbConnection db;
    private readonly DatabaseProvider provider;
    /// <summary>
    /// A copy of the constructor's options with InitializeEmptyDatabase turned off, so
    /// OpenBackupSnapshot can open a second store on the same data without preparing an empty
    /// database.
    /// </summary>
    private readonly DatabaseOptions snapshotOptions;
    private readonly string snapshotDeviceIdentity;
    /// <summary>
    /// Temporary folders made by CreateDocumentViewCopy; Dispose deletes their files and the
    /// folders themselves.
    /// </summary>
    private readonly List<string> documentViews = [];
    /// <summary>
    /// Keyed by the trimmed username as typed, compared case-insensitively. It holds the number of
    /// consecutive failures and the lockout end time. It lives only in memory, so a new instance
    /// starts with no counts.
    /// </summary>
    private readonly Dictionary<string, (int Count, DateTime Until)> failures = new(StringComparer.OrdinalIgnoreCase);
    private readonly string root;
    /// <summary>
    /// Set once by InitializeLicensing from the installation key; licence payloads and owner proofs
    /// must name this exact code.
    /// </summary>
    public string DeviceCode { get; private set; } = "";
    /// <summary>
    /// root + ".licensing", a sibling of the data directory, so the directory swap in Restore
    /// leaves licences, trial data and registration credentials in place.
    /// </summary>
    private string licenseDirectory = "";
    private Session? session;
    /// <summary>
    /// The mode (Local, LAN or VPN) used to sign in. Require checks CanAccess for this mode on each
    /// call, so withdrawing an account's access to a mode takes effect at once.
    /// </summary>
    private UserAccessKind sessionAccess = UserAccessKind.Local;
    private readonly string? publicKeyOverride;
    /// <summary>
    /// Supplies "today" for licence checks and reminders; it defaults to the local calendar date
    /// and can be replaced through the internal constructor.
    /// </summary>
    private readonly Func<DateOnly> todayProvider;
    private readonly Func<HttpMessageHandler>? registrationHandlerFactory;
    /// <summary>
    /// Allows one RefreshTrialAsync at a time, so two refreshes never write trial.json at the same
    /// moment.
    /// </summary>
    private readonly SemaphoreSlim trialRefresh = new(1, 1);
    /// <summary>
    /// Reads the workspace_access JSON from settings, or uses the default when there is no row, and
    /// validates the result in both cases. A stored JSON null throws InvalidDataException.
    /// </summary>
    internal WorkspaceAccessPolicy NetworkPolicy =>
        (Scalar("SELECT value FROM settings WHERE key='workspace_access'") is string text
            ? JsonSerializer.Deserialize<WorkspaceAccessPolicy>(text) ?? throw new InvalidDataException("Invalid access policy.")
            : WorkspaceAccessPolicy.Default).Validate();
    public WorkspaceAccessPolicy GetAccessPolicy()
    {
        Require(owner: true, licenseExempt: false);
        return NetworkPolicy;
    }
    /// <summary>
    /// Marked licence-exempt so an owner can still change network access when the licence no longer
    /// allows writes; the setting and its audit row commit together.
    /// </summary>
    public void SetAccessPolicy(WorkspaceAccessPolicy policy)
    {
        Require(write: true, owner: true, licenseExempt: true);
        policy = policy.Validate();
        using var tx = db.BeginTransaction();
        UpsertSetting("workspace_access", JsonSerializer.Serialize(policy), tx);
        Audit("Workspace access changed", policy.Mode.ToString(), tx);
        tx.Commit();
    }
    /// <summary>
    /// Returns false for a missing or inactive account; otherwise returns the flag for the
    /// requested mode from ReadUserAccess. An unknown mode value gives false.
    /// </summary>
    internal bool CanAccess(long id, UserAccessKind kind)
    {
        if (Scalar("SELECT id FROM users WHERE id=@id AND active=1", new() { ["id"] = id }) is null) return false;
        var access = ReadUserAccess(id);
        return kind switch { UserAccessKind.Local => access.Local, UserAccessKind.Lan => access.Lan, UserAccessKind.Vpn => access.Vpn, _ => false };
    }
    /// <summary>
    /// The checks run in order. The Primary Owner's account is protected from other users, the
    /// caller may not lock themselves out, and the firm must keep one active owner. Example: owners
    /// A and B are both active and A demotes B; the count of other active owners is 1, so the
    /// change is allowed. If B were the only other owner and the only one left, it would be
    /// refused.
    /// </summary>
    public void SetUserPermissions(long id, LocalRole role, bool active, UserAccess access)
    {
        Require(write: true, owner: true, licenseExempt: true);
        ProtectPrimaryOwner(id);
        if (!Enum.IsDefined(role)) throw new ArgumentException("Choose a valid account role.");
        if (id == session!.Id && (!active || role != LocalRole.Owner || !access.Local))
            throw new InvalidOperationException("Keep your own owner account active with local access to manage the firm.");
        using var tx = db.BeginTransaction();
        if (Scalar("SELECT id FROM users WHERE id=@id", new() { ["id"] = id }, tx) is null) throw new ArgumentException("Account does not exist.");
        // Counts the active Owner accounts other than the target. When none remain, the target
        // itself must stay an active Owner with local access.
        if (Convert.ToInt64(Scalar("SELECT COUNT(*) FROM users WHERE role='Owner' AND active=1 AND id<>@id", new() { ["id"] = id }, tx)) == 0 &&
            (!active || role != LocalRole.Owner || !access.Local))
            throw new InvalidOperationException("Keep at least one active owner with local access.");
        Execute("UPDATE users SET role=@role,active=@active WHERE id=@id", new() {
            ["role"] = role.ToString(),
            ["active"] = active ? 1 : 0,
            ["id"] = id
        }, tx);
        // Access flags are stored as a settings row named "user_access:<id>" rather than as user
        // columns, so the users table keeps the same shape on every provider.
        UpsertSetting("user_access:" + id, JsonSerializer.Serialize(access), tx);
        Audit("Account permissions changed", id + " " + role + " active=" + active + " " + JsonSerializer.Serialize(access), tx);
        tx.Commit();
    }
    public UserAccess GetUserAccess(long id)
    {
        Require(owner: true, licenseExempt: false);
        return ReadUserAccess(id);
    }
    /// <summary>
    /// With no stored row an account gets Local and LAN access but not VPN. A row holding JSON null
    /// throws rather than falling back to the default.
    /// </summary>
    private UserAccess ReadUserAccess(long id) =>
        (Scalar("SELECT value FROM settings WHERE key=@key", new() { ["key"] = "user_access:" + id }) is string text
            ? JsonSerializer.Deserialize<UserAccess>(text)
            : new UserAccess(true, true, false)) ?? throw new InvalidDataException("Invalid user access permissions.");
    /// <summary>
    /// Returns nothing unless the caller can view cases, tasks or consultations. Otherwise it
    /// merges active employee names with active usernames, drops blanks, removes case-insensitive
    /// duplicates keeping the first spelling seen (employees come first), and sorts. Example:
    /// employee "Clerk" and user "clerk" give the single entry "Clerk".
    /// </summary>
    public string[] AssigneeNames()
    {
        Require(licenseExempt: false);
        var modules = new[] { "cases", "tasks", "consultations" };
        if (!modules.Any(module => GetModuleAccess()[module] >= ModuleAccess.View)) return Array.Empty<string>();
        return Query("SELECT name FROM employees WHERE status='Active'").Concat(Query("SELECT username AS name FROM users WHERE active=1"))
            .Select(row => Convert.ToString(row["name"]) ?? "").Where(name => name.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToArray();
    }
    /// <summary>
    /// Builds a normal Backup, unpacks it, and scrubs the copied database so no account can sign in
    /// from the snapshot. It then adds the cloud.json identity file and repacks everything into the
    /// destination. The recovery and registration checks come first, so nothing is written for a
    /// firm whose recovery is undecided or that has no registration id.
    /// </summary>
    public void CreateCloudArchive(string destination)
    {
        Require(owner: true, licenseExempt: false);
        var primary = PrimaryOwner ?? throw new InvalidOperationException("Google-verified firm registration is required before configuring Drive backup.");
        var registration = ReadRegistration();
        if (RecoveryPending) throw new InvalidOperationException("Restore the previous firm's backup or explicitly confirm continuing without restore before creating a new cloud snapshot.");
        if (registration.RegistrationId is null) throw new InvalidOperationException("Complete firm registration before creating a Drive backup.");
        // The stage folder and temporary zip get GUID names, so parallel calls do not collide; the
        // finally block removes both.
        var stage = Path.Combine(Path.GetTempPath(), "LegalDesk-cloud-snapshot-" + Guid.NewGuid().ToString("N"));
        var temporaryArchive = stage + ".zip";
        Directory.CreateDirectory(stage);
        try
        {
            Backup(temporaryArchive);
            // Unpacks the fresh backup so its database copy can be edited before it is zipped
            // again.
            ZipFile.ExtractToDirectory(temporaryArchive, stage);
            // This filename is only an upload staging path; the immutable firm identity lives in cloud.json.
            var snapshot = new SqliteConnectionStringBuilder { DataSource = Path.Combine(stage, "legaldesk.sqlite"), Pooling = false };
            // Pooling is off so the file handle closes on dispose; otherwise the stage folder
            // could not be zipped and deleted.
            using (var connection = new SqliteConnection(snapshot.ToString()))
            {
                connection.Open();
                using var tx = connection.BeginTransaction();
                using var command = connection.CreateCommand();
                command.Transaction = tx;
                command.CommandText = "UPDATE users SET password=$password,active=0";
                // Every copied account is made inactive and given a random value in the salt:hash
                // layout that Hash produces, so in practice no password verifies against the
                // snapshot.
                command.Parameters.AddWithValue("$password", Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)) + ":" + Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
                command.ExecuteNonQuery();
                command.Parameters.Clear();
                // Used recovery ids and the background-backup grant belong to this installation
                // and are not carried into the cloud copy.
                command.CommandText = "DELETE FROM settings WHERE key LIKE 'used_password_recovery:%' OR key='background_backup_grant'";
                command.ExecuteNonQuery();
                tx.Commit();
            }
            // The manifest binds the snapshot to this firm's registration id and the Primary
            // Owner's subject; InspectCloudArchive compares both before any restore.
            File.WriteAllText(Path.Combine(stage, "cloud.json"), JsonSerializer.Serialize(new CloudBackupManifest(1, 2, registration.RegistrationId, primary.Subject, Firm, "1.5.0", DateTimeOffset.UtcNow)));
            // Checked only after the work is done, so an existing file is never overwritten, and
            // the temporary files are still removed by the finally block.
            if (File.Exists(destination)) throw new IOException("Choose a new cloud backup staging filename.");
            ZipFile.CreateFromDirectory(stage, destination, CompressionLevel.Optimal, false);
        }
        finally
        {
            if (File.Exists(temporaryArchive)) File.Delete(temporaryArchive);
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
        }
    }
    /// <summary>
    /// Rejects archives with more than 100,000 entries or more than 10 GiB of uncompressed data. It
    /// accepts only manifest.json, cloud.json, legaldesk.sqlite, the documents/ folder entry and
    /// flat files directly under documents/. Example: "documents/a/b.pdf" gives the suffix
    /// "a/b.pdf" and the file name "b.pdf", which differ, so the archive is rejected. After
    /// extraction, cloud.json must be at most 32,000 bytes, declare format 1 and schema 2, and name
    /// a firm and an owner.
    /// </summary>
    private static CloudBackupManifest ExtractCloudArchive(string archive, string stage)
    {
        using (var zip = ZipFile.OpenRead(archive))
        {
            if (zip.Entries.Count > 100000 || zip.Entries.Sum(entry => entry.Length) > 10L * 1024 * 1024 * 1024)
                throw new InvalidDataException("Backup exceeds the supported recovery size.");
            foreach (var entry in zip.Entries)
            {
                var fullName = entry.FullName;
                if (fullName != "manifest.json" && fullName != "cloud.json" && fullName != "legaldesk.sqlite" && fullName != "documents/" &&
                    (!fullName.StartsWith("documents/", StringComparison.Ordinal) || fullName.Length <= 10 || fullName[10..] != Path.GetFileName(fullName[10..]) || fullName.Contains('\\') || fullName.Contains(':')))
                    throw new InvalidDataException("Backup contains an unexpected path.");
            }
            ZipFileExtensions.ExtractToDirectory(zip, stage);
        }
        var identityPath = Path.Combine(stage, "cloud.json");
        if (!File.Exists(identityPath) || new FileInfo(identityPath).Length > 32000) throw new InvalidDataException("Cloud backup identity is missing or invalid.");
        var manifest = JsonSerializer.Deserialize<CloudBackupManifest>(File.ReadAllText(identityPath)) ?? throw new InvalidDataException("Missing cloud backup identity.");
        if (manifest.Format != 1 || manifest.Schema != 2 || string.IsNullOrWhiteSpace(manifest.FirmId) || string.IsNullOrWhiteSpace(manifest.OwnerSubject))
            throw new InvalidDataException("Cloud backup format is not compatible with this release.");
        return manifest;
    }
    /// <summary>
    /// Unpacks the archive to a scratch folder and checks that it belongs to this firm's
    /// registration and Primary Owner. It opens the copy as a temporary store, which migrates it,
    /// then counts records and runs SQLite's integrity and foreign-key checks. Finally it compares
    /// each listed document with its stored hash. Any failure throws, and the scratch folder is
    /// removed in every case.
    /// </summary>
    public CloudBackupInspection InspectCloudArchive(string archive)
    {
        Require(owner: true, licenseExempt: false);
        var stage = Path.Combine(Path.GetTempPath(), "LegalDesk-cloud-check-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        try
        {
            var manifest = ExtractCloudArchive(archive, stage);
            var primary = PrimaryOwner ?? throw new InvalidOperationException("Verify the registered Primary Owner first.");
            if (manifest.FirmId != ReadRegistration().RegistrationId || manifest.OwnerSubject != primary.Subject)
                throw new InvalidDataException("The backup belongs to a different firm or Primary Owner.");
            // Constructing a store on the stage migrates the copied schema and creates stage +
            // ".licensing"; the finally block deletes that sibling as well.
            using var temporary = new DeskStore(stage);
            var clients = temporary.CountUnchecked("clients");
            // "Active" here means any status other than Closed or Archived, matching the Dashboard
            // count.
            var activeCases = Convert.ToInt32(temporary.Scalar("SELECT COUNT(*) FROM cases WHERE status NOT IN ('Closed','Archived')"));
            var documents = temporary.CountUnchecked("documents");
            using var integrity = temporary.db.CreateCommand();
            integrity.CommandText = "PRAGMA integrity_check";
            // integrity_check returns the single row "ok" on a healthy database; any other first
            // row means damage.
            if (Convert.ToString(integrity.ExecuteScalar()) != "ok") throw new InvalidDataException("Backup database integrity failed.");
            integrity.CommandText = "PRAGMA foreign_key_check";
            // foreign_key_check returns one row for each broken reference, so reading any row
            // fails the inspection.
            using (var reader = integrity.ExecuteReader())
            {
                if (reader.Read()) throw new InvalidDataException("Backup relationships are invalid.");
            }
            foreach (var document in temporary.Query("SELECT file,sha256 FROM documents"))
            {
                var path = SafeDocumentPath(stage, (string)document["file"]!);
                if (!File.Exists(path) || DocumentHash(path) != (string)document["sha256"]!) throw new InvalidDataException("Backup has a missing or damaged document.");
            }
            return new CloudBackupInspection(manifest, documents, clients, activeCases);
        }
        finally
        {
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
            if (Directory.Exists(stage + ".licensing")) Directory.Delete(stage + ".licensing", true);
        }
    }
    /// <summary>
    /// Runs no permission check and places the table name straight into the SQL, so callers pass
    /// fixed table names only.
    /// </summary>
    private int CountUnchecked(string table) => Convert.ToInt32(Scalar("SELECT COUNT(*) FROM " + table));
    /// <summary>
    /// Validates the new password first, then runs the full inspection, then unpacks the archive
    /// again into a fresh stage. In the copied database every account is deactivated, and the
    /// Primary Owner's email is reactivated or inserted as an Owner with the new password. Access
    /// settings are replaced with a local-only policy. Removing cloud.json gives the plain backup
    /// layout that Restore accepts, and Restore then validates the copy and swaps it in.
    /// </summary>
    public void RestoreCloudArchive(string archive, string newOwnerPassword)
    {
        Require(owner: true, licenseExempt: false);
        PasswordRules.Validate(newOwnerPassword);
        InspectCloudArchive(archive);
        var primary = PrimaryOwner!;
        var stage = Path.Combine(Path.GetTempPath(), "LegalDesk-cloud-restore-" + Guid.NewGuid().ToString("N"));
        var temporaryArchive = stage + ".zip";
        Directory.CreateDirectory(stage);
        try
        {
            ExtractCloudArchive(archive, stage);
            var snapshot = new SqliteConnectionStringBuilder { DataSource = Path.Combine(stage, "legaldesk.sqlite"), Pooling = false };
            using (var connection = new SqliteConnection(snapshot.ToString()))
            {
                connection.Open();
                using var tx = connection.BeginTransaction();
                using var command = connection.CreateCommand();
                command.Transaction = tx;
                command.CommandText = "UPDATE users SET active=0";
                command.ExecuteNonQuery();
                // Looks up the Primary Owner's email case-insensitively to choose between updating
                // an existing account and inserting a new one.
                command.CommandText = "SELECT id FROM users WHERE lower(username)=lower($email)";
                command.Parameters.AddWithValue("$email", primary.Email);
                var existing = command.ExecuteScalar();
                // The parameters are cleared and added again because the same command object is
                // reused with different SQL text.
                command.Parameters.Clear();
                command.Parameters.AddWithValue("$email", primary.Email);
                command.Parameters.AddWithValue("$hash", Hash(newOwnerPassword));
                command.CommandText = existing is null
                    ? "INSERT INTO users(username,password,role,active) VALUES($email,$hash,'Owner',1)"
                    : "UPDATE users SET password=$hash,role='Owner',active=1 WHERE lower(username)=lower($email)";
                command.ExecuteNonQuery();
                command.Parameters.Clear();
                // Removing every "user_access:" row sends accounts back to the default access
                // (Local and LAN). The Primary Owner record and the workspace policy are rewritten
                // for this installation.
                command.CommandText = "DELETE FROM settings WHERE key LIKE 'user_access:%' OR key='workspace_access' OR key='google_primary_owner'";
                command.ExecuteNonQuery();
                command.CommandText = "INSERT INTO settings(key,value) VALUES('google_primary_owner',$owner),('workspace_access',$policy)";
                command.Parameters.AddWithValue("$owner", JsonSerializer.Serialize(primary));
                command.Parameters.AddWithValue("$policy", JsonSerializer.Serialize(new WorkspaceAccessPolicy(WorkspaceAccessMode.Local, [])));
                command.ExecuteNonQuery();
                tx.Commit();
            }
            File.Delete(Path.Combine(stage, "cloud.json"));
            ZipFile.CreateFromDirectory(stage, temporaryArchive, CompressionLevel.Optimal, false);
            Restore(temporaryArchive);
        }
        finally
        {
            if (File.Exists(temporaryArchive)) File.Delete(temporaryArchive);
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
        }
    }
    /// <summary>
    /// Works only on an empty installation. The registration receipt must be signed for this device
    /// and secret and name this registration id. The owner's Google email becomes the username.
    /// After setup and sign-in, recovery_pending is set to "1", which makes Require refuse
    /// licence-checked writes until the owner restores a backup or confirms continuing without one.
    /// </summary>
    public void InitializeRecoveredFirm(FirmProfile profile, string password, string secret, string registrationId, JsonElement receipt, string status = "PENDING")
    {
        if (!NeedsSetup) throw new InvalidOperationException("Recover into a new installation, or use the authenticated backup restore screen.");
        profile = profile.Validated();
        PasswordRules.Validate(password);
        var owner = VerifyGoogleOwner(receipt, secret, "legaldesk.owner-registration", registrationId);
        WriteRegistration(new RegistrationCredentials("https://203.0.113.10:8443", secret, registrationId, status, null, null));
        SetupCore(profile.Name, owner.Email, password, JsonSerializer.Serialize(profile), JsonSerializer.Serialize(owner));
        Login(owner.Email, password);
        using var tx = db.BeginTransaction();
        UpsertSetting("recovery_pending", "1", tx);
        UpsertSetting("workspace_access", JsonSerializer.Serialize(new WorkspaceAccessPolicy(WorkspaceAccessMode.Local, [])), tx);
        Audit("Replacement host initialized", registrationId, tx);
        tx.Commit();
    }
    /// <summary>
    /// True only when the setting holds exactly "1"; a missing row or any other value means no
    /// recovery is pending.
    /// </summary>
    public bool RecoveryPending { get { Require(licenseExempt: false); return Scalar("SELECT value FROM settings WHERE key='recovery_pending'") as string == "1"; } }
    /// <summary>
    /// Only the signed-in account whose username equals the Primary Owner's verified email, in the
    /// same case, may clear the pending-recovery flag.
    /// </summary>
    public void ConfirmRecoveryWithoutRestore()
    {
        Require(owner: true, licenseExempt: false);
        if (Current!.Username != PrimaryOwner?.Email) throw new UnauthorizedAccessException("The Primary Owner must confirm this recovery decision.");
        using var tx = db.BeginTransaction();
        UpsertSetting("recovery_pending", "0", tx);
        Audit("Owner confirmed continuing without backup restore", ReadRegistration().RegistrationId ?? "", tx);
        tx.Commit();
    }
    /// <summary>
    /// Opens a second store on the same data directory with the options that skip empty-database
    /// preparation, and carries the current session over without a password check. The caller owns
    /// the returned instance and must dispose it.
    /// </summary>
    internal DeskStore OpenBackupSnapshot()
    {
        Require(owner: true, licenseExempt: false);
        var snapshot = new DeskStore(root, snapshotDeviceIdentity, publicKeyOverride, todayProvider, registrationHandlerFactory, snapshotOptions);
        snapshot.ResumeSession(session!, sessionAccess);
        return snapshot;
    }
    /// <summary>
    /// Returns 32 random bytes as a 64-character hex token, once. Only its SHA-256 hash is stored,
    /// together with the Primary Owner's subject and email. Saving a new grant replaces the old
    /// one, so earlier tokens stop working.
    /// </summary>
    public string AuthorizeScheduledBackup()
    {
        Require(owner: true, licenseExempt: false);
        var primary = PrimaryOwner ?? throw new InvalidOperationException("Verify the Primary Owner first.");
        if (session!.Username != primary.Email) throw new UnauthorizedAccessException("Only the Primary Owner can authorize background backups.");
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        using var tx = db.BeginTransaction();
        UpsertSetting("background_backup_grant", JsonSerializer.Serialize(new BackupGrant(HashGrant(token), primary.Subject, primary.Email)), tx);
        Audit("Background backup authorized", "Current Windows account", tx);
        tx.Commit();
        return token;
    }
    /// <summary>
    /// Deletes the grant, so the next WithScheduledBackupAsync call with any token is refused.
    /// </summary>
    public void RevokeScheduledBackup()
    {
        Require(owner: true, licenseExempt: false);
        Execute("DELETE FROM settings WHERE key='background_backup_grant'");
        Audit("Background backup revoked", "");
    }
    private static string HashGrant(string token) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(token)));
    /// <summary>
    /// Authorises by token instead of a session. The token must be 64 characters and its hash must
    /// match the stored grant in a fixed-time comparison. The grant's email must belong to an
    /// active Owner. A Local-access session for that account is installed only while the operation
    /// runs, and the previous session is restored in the finally block.
    /// </summary>
    internal async Task<T> WithScheduledBackupAsync<T>(string token, Func<DeskStore, Task<T>> backupOperation)
    {
        if (token.Length != 64) throw new UnauthorizedAccessException("Invalid background backup authorization.");
        var grant = Scalar("SELECT value FROM settings WHERE key='background_backup_grant'") is string text ? JsonSerializer.Deserialize<BackupGrant>(text) : null;
        if (grant is null || !CryptographicOperations.FixedTimeEquals(System.Text.Encoding.ASCII.GetBytes(grant.Hash), System.Text.Encoding.ASCII.GetBytes(HashGrant(token))))
            throw new UnauthorizedAccessException("Background backup authorization was revoked. Save the schedule as the Primary Owner again.");
        var account = Query("SELECT id,username,role FROM users WHERE username=@email AND active=1", new() { ["email"] = grant.Email }).SingleOrDefault();
        if (account is null || Convert.ToString(account["role"]) != nameof(LocalRole.Owner)) throw new UnauthorizedAccessException("The scheduled backup Owner is unavailable.");
        var previous = session;
        var previousAccess = sessionAccess;
        try
        {
            session = new Session(Convert.ToInt64(account["id"]), grant.Email, LocalRole.Owner);
            sessionAccess = UserAccessKind.Local;
            // Checked after the temporary session is set, because the PrimaryOwner getter calls
            // Require with owner rights. A grant made for a Primary Owner who has since changed is
            // refused.
            if (PrimaryOwner?.Subject != grant.Subject || PrimaryOwner.Email != grant.Email) throw new UnauthorizedAccessException("The Primary Owner changed; authorize backups again.");
            return await backupOperation(this);
        }
        finally { session = previous; sessionAccess = previousAccess; }
    }
    internal DatabaseOptions SnapshotOptions => snapshotOptions;
    internal string SnapshotDeviceIdentity => snapshotDeviceIdentity;
    public DatabaseProvider Provider => provider;
    public Session? Current => session;
    /// <summary>
    /// Sets the session with no credential check; callers pass a session that was already
    /// authenticated elsewhere.
    /// </summary>
    internal void ResumeSession(Session authenticatedSession, UserAccessKind access = UserAccessKind.Local) { session = authenticatedSession; sessionAccess = access; }
    /// <summary>
    /// Lets a caller confirm document Add permission before starting any file work.
    /// </summary>
    internal void ValidateDocumentImport() => RequireModule("documents", ModuleAccess.Add);
    public string DataDirectory => root;
    public DeskStore(string directory, string? deviceIdentity = null) : this(directory, deviceIdentity, null, null) { }
    public DeskStore(string directory, DatabaseOptions options, string? deviceIdentity = null) : this(directory, deviceIdentity, null, null, null, options) { }
    /// <summary>
    /// Order matters here. Licensing runs first to derive DeviceCode, then the folders are created
    /// and the connection opened. Server providers hand schema work to ServerSchema and return.
    /// SQLite files move up one user_version at a time: version 0 gets the full base schema, and
    /// each later step adds columns. If any step throws, the connection is disposed before the
    /// exception propagates.
    /// </summary>
    internal DeskStore(string directory, string? deviceIdentity, string? publicKeyOverride, Func<DateOnly>? todayProvider, Func<HttpMessageHandler>? registrationHandlerFactory = null, DatabaseOptions? databaseOptions = null)
    {
        this.registrationHandlerFactory = registrationHandlerFactory;
        this.publicKeyOverride = publicKeyOverride;
        this.todayProvider = todayProvider ?? (() => DateOnly.FromDateTime(DateTime.Today));
        root = Path.GetFullPath(directory);
        InitializeLicensing(deviceIdentity ?? Environment.MachineName);
        Directory.CreateDirectory(root);
        Directory.CreateDirectory(Path.Combine(root, "documents"));
        // With no options given, the store uses a local SQLite file in the data directory; the
        // server fields are unused.
        databaseOptions ??= new DatabaseOptions(DatabaseProvider.SQLite, "localhost", 0, "LegalDesk", "", "", false, false, "", false);
        snapshotOptions = databaseOptions with { InitializeEmptyDatabase = false };
        snapshotDeviceIdentity = deviceIdentity ?? Environment.MachineName;
        provider = databaseOptions.Provider;
        db = databaseOptions.CreateConnection(root);
        try
        {
            db.Open();
            if (provider != DatabaseProvider.SQLite) { ServerSchema.Initialize(db, provider, databaseOptions.InitializeEmptyDatabase); return; }
            // DELETE journal mode leaves no write-ahead log file beside the database, and the busy
            // timeout makes a locked database wait up to 5,000 ms before failing.
            Execute("PRAGMA journal_mode=DELETE; PRAGMA busy_timeout=5000;");
            var version = Convert.ToInt32(Scalar("PRAGMA user_version;"), System.Globalization.CultureInfo.InvariantCulture);
            // A user_version above 6 comes from a newer schema this code cannot read, so the store
            // refuses to open it.
            if (version > 6) throw new InvalidOperationException("This data was created by a newer version of LegalDesk.");
            if (version == 0) Migrate();
            if (Convert.ToInt32(Scalar("PRAGMA user_version;")) == 1) MigrateVersion2();
            if (Convert.ToInt32(Scalar("PRAGMA user_version;")) == 2)
            {
                using var tx = db.BeginTransaction();
                // The version is read again inside the transaction, so if another connection
                // finished this step first, the ALTER is skipped instead of failing on a duplicate
                // column.
                if (Convert.ToInt32(Scalar("PRAGMA user_version;", tx: tx)) == 2)
                    Execute("ALTER TABLE cases ADD COLUMN general_note TEXT NOT NULL DEFAULT ''; PRAGMA user_version=3;", tx: tx);
                tx.Commit();
            }
            if (Convert.ToInt32(Scalar("PRAGMA user_version;")) == 3)
            {
                using var tx = db.BeginTransaction();
                if (Convert.ToInt32(Scalar("PRAGMA user_version;", tx: tx)) == 3)
                    Execute("ALTER TABLE cases ADD COLUMN police_station TEXT NOT NULL DEFAULT '';\r\nALTER TABLE cases ADD COLUMN liu TEXT NOT NULL DEFAULT '';\r\nALTER TABLE cases ADD COLUMN legal_sections TEXT NOT NULL DEFAULT '';\r\nPRAGMA user_version=4;",
                        tx: tx);
                tx.Commit();
            }
            if (Convert.ToInt32(Scalar("PRAGMA user_version;")) == 4)
            {
                using var tx = db.BeginTransaction();
                if (Convert.ToInt32(Scalar("PRAGMA user_version;", tx: tx)) == 4)
                    Execute("ALTER TABLE cases ADD COLUMN case_category TEXT NOT NULL DEFAULT ''; PRAGMA user_version=5;", tx: tx);
                tx.Commit();
            }
            if (Convert.ToInt32(Scalar("PRAGMA user_version;")) == 5)
            {
                using var tx = db.BeginTransaction();
                if (Convert.ToInt32(Scalar("PRAGMA user_version;", tx: tx)) == 5)
                {
                    // Version 6 adds one text column, defaulting to empty, for each name in
                    // Catalog.CaseIntakeColumns, all in one transaction together with the version
                    // bump.
                    foreach (var column in Catalog.CaseIntakeColumns)
                        Execute("ALTER TABLE cases ADD COLUMN " + column + " TEXT NOT NULL DEFAULT ''", tx: tx);
                    Execute("PRAGMA user_version=6;", tx: tx);
                }
                tx.Commit();
            }
        }
        catch { db.Dispose(); throw; }
    }
    /// <summary>
    /// Creates the version-1 schema. Money columns are whole integers (Save stores hundredths), and
    /// the two triggers make the audit table append-only by aborting any UPDATE or DELETE on it.
    /// </summary>
    private void Migrate()
    {
        using var tx = db.BeginTransaction();
        Execute("""
CREATE TABLE users(id INTEGER PRIMARY KEY,username TEXT NOT NULL COLLATE NOCASE UNIQUE,password TEXT NOT NULL,role TEXT NOT NULL CHECK(role IN ('Owner','Staff','Viewer')),active INTEGER NOT NULL DEFAULT 1 CHECK(active IN(0,1)));
CREATE TABLE settings(key TEXT PRIMARY KEY,value TEXT NOT NULL);
CREATE TABLE clients(id INTEGER PRIMARY KEY,name TEXT NOT NULL,phone TEXT NOT NULL DEFAULT '',email TEXT NOT NULL DEFAULT '',address TEXT NOT NULL DEFAULT '',notes TEXT NOT NULL DEFAULT '');
CREATE TABLE cases(id INTEGER PRIMARY KEY,number TEXT NOT NULL COLLATE NOCASE UNIQUE,title TEXT NOT NULL,client_id INTEGER NOT NULL REFERENCES clients(id),court TEXT NOT NULL DEFAULT '',advocate TEXT NOT NULL DEFAULT '',status TEXT NOT NULL CHECK(status IN ('Open','In progress','Closed','Archived')),notes TEXT NOT NULL DEFAULT '');
CREATE TABLE hearings(id INTEGER PRIMARY KEY,case_id INTEGER NOT NULL REFERENCES cases(id),date TEXT NOT NULL,time TEXT NOT NULL DEFAULT '',purpose TEXT NOT NULL,outcome TEXT NOT NULL DEFAULT '');
CREATE TABLE tasks(id INTEGER PRIMARY KEY,title TEXT NOT NULL,case_id INTEGER REFERENCES cases(id),due_date TEXT NOT NULL,assigned_to TEXT NOT NULL DEFAULT '',status TEXT NOT NULL CHECK(status IN ('Pending','In progress','Done')),notes TEXT NOT NULL DEFAULT '');
CREATE TABLE invoices(id INTEGER PRIMARY KEY,number TEXT NOT NULL COLLATE NOCASE UNIQUE,case_id INTEGER NOT NULL REFERENCES cases(id),date TEXT NOT NULL,due_date TEXT NOT NULL,description TEXT NOT NULL,amount INTEGER NOT NULL CHECK(amount>0));
CREATE TABLE payments(id INTEGER PRIMARY KEY,invoice_id INTEGER NOT NULL REFERENCES invoices(id),date TEXT NOT NULL,amount INTEGER NOT NULL CHECK(amount>0),method TEXT NOT NULL,reference TEXT NOT NULL);
CREATE TABLE expenses(id INTEGER PRIMARY KEY,case_id INTEGER REFERENCES cases(id),date TEXT NOT NULL,description TEXT NOT NULL,amount INTEGER NOT NULL CHECK(amount>0),reference TEXT NOT NULL DEFAULT '');
CREATE TABLE documents(id INTEGER PRIMARY KEY,case_id INTEGER NOT NULL REFERENCES cases(id),name TEXT NOT NULL,file TEXT NOT NULL UNIQUE,sha256 TEXT NOT NULL,created TEXT NOT NULL);
CREATE TABLE audit(id INTEGER PRIMARY KEY,at TEXT NOT NULL,actor TEXT NOT NULL,action TEXT NOT NULL,record TEXT NOT NULL);
CREATE TRIGGER audit_no_update BEFORE UPDATE ON audit BEGIN SELECT RAISE(ABORT,'Audit is append only'); END;
CREATE TRIGGER audit_no_delete BEFORE DELETE ON audit BEGIN SELECT RAISE(ABORT,'Audit is append only'); END;
CREATE INDEX hearings_date ON hearings(date);
CREATE INDEX tasks_due ON tasks(due_date,status);
CREATE INDEX cases_client ON cases(client_id);
CREATE INDEX payments_invoice ON payments(invoice_id);
PRAGMA user_version=1;
""", tx: tx);
        tx.Commit();
    }
    /// <summary>
    /// Translates the SQL for the active provider and prefixes each parameter name with "@". A null
    /// becomes DBNull with an explicit Int64 type.
    /// </summary>
    private DbCommand Command(string sql, Dictionary<string, object?>? values = null, DbTransaction? tx = null)
    {
        var command = db.CreateCommand();
        command.CommandText = DatabaseSql.Adapt(sql, provider);
        command.Transaction = tx;
        if (values is not null)
            foreach (var (name, value) in values)
            {
                var parameter = command.CreateParameter();
                parameter.ParameterName = "@" + name;
                parameter.Value = value ?? DBNull.Value;
                // A null parameter is typed explicitly so it is not inferred as text.
                if (value is null) parameter.DbType = System.Data.DbType.Int64;
                command.Parameters.Add(parameter);
            }
        return command;
    }
    private void Execute(string sql, Dictionary<string, object?>? values = null, DbTransaction? tx = null) { using var command = Command(sql, values, tx); command.ExecuteNonQuery(); }
    private object? Scalar(string sql, Dictionary<string, object?>? values = null, DbTransaction? tx = null) { using var command = Command(sql, values, tx); return command.ExecuteScalar(); }
    /// <summary>
    /// On SQLite the insert runs first and last_insert_rowid is read on the same connection and
    /// transaction. Other providers append an identity query to the statement: SCOPE_IDENTITY on
    /// SQL Server, LAST_INSERT_ID on MySQL and RETURNING id for any other provider.
    /// </summary>
    private long InsertId(string sql, Dictionary<string, object?> values, DbTransaction tx)
    {
        if (provider == DatabaseProvider.SQLite) { Execute(sql, values, tx); return Convert.ToInt64(Scalar("SELECT last_insert_rowid()", null, tx)); }
        var suffix = provider switch { DatabaseProvider.SqlServer => ";SELECT CAST(SCOPE_IDENTITY() AS bigint);", DatabaseProvider.MySql => ";SELECT LAST_INSERT_ID();", _ => " RETURNING id" };
        return Convert.ToInt64(Scalar(sql + suffix, values, tx));
    }
    /// <summary>
    /// Tries an UPDATE and inserts only when no row changed, which avoids provider-specific upsert
    /// syntax; both steps run in the caller's transaction.
    /// </summary>
    private void UpsertSetting(string key, string value, DbTransaction tx)
    {
        using var update = Command("UPDATE settings SET value=@value WHERE key=@key", new() { ["key"] = key, ["value"] = value }, tx);
        if (update.ExecuteNonQuery() == 0)
            Execute("INSERT INTO settings(key,value) VALUES(@key,@value)", new() { ["key"] = key, ["value"] = value }, tx);
    }
    /// <summary>
    /// Reads every row into a dictionary keyed by column name, with database nulls as null; if two
    /// columns share a name, the later one wins.
    /// </summary>
    private List<Dictionary<string, object?>> Query(string sql, Dictionary<string, object?>? values = null, DbTransaction? tx = null)
    {
        using var command = Command(sql, values, tx);
        using var reader = command.ExecuteReader();
        var rows = new List<Dictionary<string, object?>>();
        while (reader.Read())
        {
            var row = new Dictionary<string, object?>();
            for (var i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }
        return rows;
    }
    /// <summary>
    /// Timestamps are UTC round-trip strings. The actor is "Setup" when no one is signed in.
    /// Passing the caller's transaction makes the audit row commit or roll back with the change it
    /// records.
    /// </summary>
    private void Audit(string action, string record, DbTransaction? tx = null) => Execute("INSERT INTO audit(at,actor,action,record) VALUES(@at,@actor,@action,@record)", new() {
        ["at"] = DateTimeOffset.UtcNow.ToString("O"), ["actor"] = session?.Username ?? "Setup", ["action"] = action, ["record"] = record
    }, tx);
    /// <summary>
    /// Counts every user, inactive ones included, so a firm whose accounts are all disabled is not
    /// treated as new.
    /// </summary>
    public bool NeedsSetup => Convert.ToInt64(Scalar("SELECT COUNT(*) FROM users")) == 0;
    /// <summary>
    /// Validates the password rules, then stores "salt:hash" in Base64: a 16-byte random salt and a
    /// 32-byte PBKDF2-SHA256 key with 600,000 iterations. Callers also use it to validate a
    /// password.
    /// </summary>
    private static string Hash(string password)
    {
        PasswordRules.Validate(password);
        var salt = RandomNumberGenerator.GetBytes(16);
        return Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(password, salt, 600000, HashAlgorithmName.SHA256, 32));
    }
    /// <summary>
    /// Splits the stored "salt:hash", recomputes the key with the same salt and settings, and
    /// compares in fixed time, so the time taken does not depend on how many bytes match.
    /// </summary>
    private static bool Verify(string password, string hash)
    {
        var parts = hash.Split(':');
        return CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(parts[1]), Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(parts[0]), 600000, HashAlgorithmName.SHA256, 32));
    }
    public void Setup(string firm, string username, string password) => SetupCore(firm, username, password, null, null);
    /// <summary>
    /// Refuses once any user exists. It trims the firm name and username and limits the username to
    /// 200 characters. In one transaction it creates the Owner, the firm name and the optional
    /// profile and Google owner records; the audit actor is "Setup" because no one is signed in
    /// yet.
    /// </summary>
    private void SetupCore(string firm, string username, string password, string? profileJson, string? googleOwnerJson = null)
    {
        if (!NeedsSetup) throw new InvalidOperationException("Setup is already complete.");
        firm = Required(firm, "Firm name"); username = Required(username, "Username"); var hash = Hash(password);
        if (username.Length > 200) throw new ArgumentException("Username must be no longer than 200 characters.");
        using var tx = db.BeginTransaction();
        Execute("INSERT INTO users(username,password,role) VALUES(@name,@hash,'Owner')", new() { ["name"] = username, ["hash"] = hash }, tx);
        Execute("INSERT INTO settings(key,value) VALUES('firm',@firm)", new() { ["firm"] = firm }, tx);
        if (profileJson is not null) Execute("INSERT INTO settings(key,value) VALUES('firm_profile',@profile)", new() { ["profile"] = profileJson }, tx);
        if (googleOwnerJson is not null) Execute("INSERT INTO settings(key,value) VALUES('google_primary_owner',@owner)", new() { ["owner"] = googleOwnerJson }, tx);
        Audit("Setup", firm, tx); tx.Commit();
    }
    public Session Login(string username, string password)
        => LoginForAccess(username, password, UserAccessKind.Local);

    /// <summary>
    /// Clears the session first, so a failed attempt leaves no one signed in. An unknown username
    /// and a wrong password raise the same message and both add to the failure count. From the
    /// fifth consecutive failure each further failure locks the name for five minutes; success
    /// removes the counter. The access-mode check comes after the password, so an account without
    /// that mode is refused even with the right password.
    /// </summary>
    internal Session LoginForAccess(string username, string password, UserAccessKind access)
    {
        session = null;
        username = username.Trim();
        if (failures.TryGetValue(username, out var attempt) && attempt.Until > DateTime.UtcNow) throw new InvalidOperationException("Too many attempts. Wait five minutes.");
        var rows = Query("SELECT id,username,password,role FROM users WHERE lower(username)=lower(@name) AND active=1", new() { ["name"] = username });
        if (rows.Count == 0 || !Verify(password, Convert.ToString(rows[0]["password"])!))
        {
            var count = attempt.Count + 1;
            // Example: with no earlier record the count becomes 1 and no lockout is set. At count
            // 5 the name is locked until five minutes from now, and after that lockout ends a
            // sixth failure locks it again.
            failures[username] = (count, count >= 5 ? DateTime.UtcNow.AddMinutes(5) : DateTime.MinValue);
            throw new InvalidOperationException("Username or password is incorrect.");
        }
        var row = rows[0];
        var id = Convert.ToInt64(row["id"]);
        if (!CanAccess(id, access)) throw new UnauthorizedAccessException("This account is not permitted to use this access mode.");
        failures.Remove(username);
        sessionAccess = access;
        // The session keeps the username as stored, not as typed, so later checks that compare it
        // to the Primary Owner email use the stored spelling.
        session = new Session(id, (string)row["username"]!, Enum.Parse<LocalRole>((string)row["role"]!));
        Audit("Login", username);
        return session;
    }
    public void Logout() { if (session is not null) Audit("Logout", session.Username); session = null; }
    /// <summary>
    /// The central gate. It requires a session, checks that the account still has its access mode,
    /// and for writes that are not exempt requires a writable licence and no pending recovery. It
    /// then reads the role again from the database, enforces the owner requirement and blocks
    /// Viewers from writing. The session's role is refreshed, so a demotion takes effect without
    /// signing in again.
    /// </summary>
    private void Require(bool write = false, bool owner = false, bool licenseExempt = false)
    {
        if (session is null) throw new UnauthorizedAccessException("Please sign in.");
        if (!CanAccess(session.Id, sessionAccess)) throw new UnauthorizedAccessException("Your account no longer has permission to use this access mode.");
        if (write && !licenseExempt)
        {
            var license = LicenseState;
            if (!license.CanWrite) throw new UnauthorizedAccessException(license.Message + ". The Owner can check access under Subscription & payment.");
        }
        if (write && !licenseExempt && Scalar("SELECT value FROM settings WHERE key='recovery_pending'") as string == "1")
            throw new UnauthorizedAccessException("Review the existing firm's backup recovery before adding or changing business records.");
        var role = Scalar("SELECT role FROM users WHERE id=@id AND active=1", new() { ["id"] = session.Id }) as string;
        if (role is null || (owner && role != "Owner") || (write && role == "Viewer")) throw new UnauthorizedAccessException("Your account does not have permission for this action.");
        session = session with { Role = Enum.Parse<LocalRole>(role) };
    }
    /// <summary>
    /// Trims the value (null becomes empty), rejects blank values and rejects anything over 10,000
    /// characters.
    /// </summary>
    private static string Required(string value, string name) { value = value?.Trim() ?? ""; if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException(name + " is required."); if (value.Length > 10000) throw new ArgumentException(name + " is too long."); return value; }
    public string Firm { get { Require(licenseExempt: false); return Convert.ToString(Scalar("SELECT value FROM settings WHERE key='firm'")) ?? ""; } }
    /// <summary>
    /// When a profile exists, the new name goes through SaveProfile so the profile and the firm row
    /// stay in step; otherwise only the firm row changes.
    /// </summary>
    public void SetFirm(string name)
    {
        Require(write: true, owner: true);
        var profile = Profile;
        if (profile is not null) { SaveProfile(profile with { Name = name }); return; }
        Execute("UPDATE settings SET value=@name WHERE key='firm'", new() { ["name"] = Required(name, "Firm name") });
        Audit("Firm updated", name);
    }
    /// <summary>
    /// Passes the module name to Catalog.Get before it is placed into the SQL text; newest records
    /// come first.
    /// </summary>
    public List<Dictionary<string, object?>> List(string module) { Catalog.Get(module); RequireModule(module, ModuleAccess.View); return Query("SELECT * FROM " + module + " ORDER BY id DESC"); }
    public List<Dictionary<string, object?>> Users() { Require(owner: true, licenseExempt: false); return Query("SELECT id,username,role,active FROM users ORDER BY username"); }
    /// <summary>
    /// Owners always get full module access, so a permission map is refused for them. The account
    /// and its map are written in one transaction, and Hash checks the password rules before
    /// anything is inserted.
    /// </summary>
    public void AddUser(string username, string password, LocalRole role, Dictionary<string, ModuleAccess>? permissions = null)
    {
        Require(write: true, owner: true);
        if (!Enum.IsDefined(role)) throw new ArgumentException("Invalid role.");
        if (username.Length > 200) throw new ArgumentException("Username must be no longer than 200 characters.");
        if (role == LocalRole.Owner && permissions is not null) throw new ArgumentException("Owner access cannot be limited by module.");
        using var tx = db.BeginTransaction();
        var id = InsertId("INSERT INTO users(username,password,role) VALUES(@name,@hash,@role)", new() { ["name"] = Required(username, "Username"), ["hash"] = Hash(password), ["role"] = role.ToString() }, tx);
        if (permissions is not null) WriteModuleAccess(id, permissions, tx);
        Audit("User created", username, tx);
        tx.Commit();
    }
    /// <summary>
    /// The Primary Owner is protected from other users, and no one may disable the account they are
    /// signed in with.
    /// </summary>
    public void DisableUser(long id) { Require(write: true, owner: true); ProtectPrimaryOwner(id); if (id == session!.Id) throw new InvalidOperationException("You cannot disable your own account."); Execute("UPDATE users SET active=0 WHERE id=@id", new() { ["id"] = id }); Audit("User disabled", id.ToString()); }
    public void ResetPassword(long id, string password) { Require(write: true, owner: true); ProtectPrimaryOwner(id); Execute("UPDATE users SET password=@hash WHERE id=@id", new() { ["hash"] = Hash(password), ["id"] = id }); Audit("Password reset", id.ToString()); }
    public List<Dictionary<string, object?>> AuditLog() { Require(owner: true, licenseExempt: false); return Query("SELECT * FROM audit ORDER BY id DESC LIMIT 1000"); }
    /// <summary>
    /// Checks Add or Edit permission, then turns each Catalog field into a stored value according
    /// to its kind and runs cross-field checks. Inside one transaction it enforces linked-module
    /// visibility and the posting rules for invoices, payments and expenses, assigns a case number
    /// when needed, and inserts or runs a version-checked update. An audit row goes in the same
    /// transaction.
    /// </summary>
    public long Save(string module, long? id, IReadOnlyDictionary<string, string> input)
    {
        RequireModule(module, id is null ? ModuleAccess.Add : ModuleAccess.Edit);
        var m = Catalog.Get(module); var values = new Dictionary<string, object?>();
        // A new case saved with a blank number gets a generated "CASE-" reference, and the
        // required-field check for the number is skipped.
        var newCaseNumberToAssign = module == "cases" && id is null && string.IsNullOrWhiteSpace(input.GetValueOrDefault("number"));
        foreach (var f in m.Fields)
        {
            // logged_at is never taken from input. When a case is edited, intake and extra columns
            // missing from the input are left out of the UPDATE, so their stored values stay.
            if (module == "cases" && (f.Key == "logged_at" || (id is not null && !input.ContainsKey(f.Key) && (Catalog.CaseIntakeColumns.Contains(f.Key) || f.Key is "general_note" or "case_category" or "police_station" or "liu" or "legal_sections"))))
                continue;
            var text = input.GetValueOrDefault(f.Key, "").Trim();
            if (text.Length > 10000) throw new ArgumentException(f.Label + " is too long.");
            // An empty registration year is allowed; otherwise it must be exactly four ASCII
            // digits and not "0000".
            if (module == "cases" && f.Key == "court_registration_year" && text.Length > 0 && (text.Length != 4 || !text.All(char.IsAsciiDigit) || text == "0000"))
                throw new ArgumentException("Registration year must be a four-digit year.");
            if (f.Key == "number" && text.Length > 200) throw new ArgumentException(f.Label + " must be no longer than 200 characters.");
            if (f.Required && (!newCaseNumberToAssign || f.Key != "number")) Required(text, f.Label);
            object? stored = text;
            // A choice must match one of the field's options exactly, so an empty value fails
            // unless "" is itself an option.
            if (f.Kind == "choice" && !f.Options.Contains(text)) throw new ArgumentException("Select a valid " + f.Label + ".");
            // Dates must be exactly yyyy-MM-dd. An optional date may be blank and is then stored
            // as an empty string.
            if (f.Kind == "date" && (f.Required || text.Length > 0) && !DateOnly.TryParseExact(text, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _)) throw new ArgumentException(f.Label + " must be a valid date.");
            if (f.Kind == "money")
            {
                // Only digits and one decimal point are accepted, with no sign or separators. The
                // amount must be above 0 and at most 1,000,000,000 with two decimals at most, and
                // it is stored in hundredths. Example: "1250.5" is stored as 125050; "1250.555" is
                // rejected.
                if (!decimal.TryParse(text, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var rupees) || rupees <= 0 || rupees > 1_000_000_000m || decimal.Round(rupees, 2) != rupees)
                    throw new ArgumentException(f.Label + " must be positive with at most two decimal places.");
                stored = (long)(rupees * 100);
            }
            if (f.Kind == "reference")
            {
                // A blank optional link is stored as null. Any other value must parse as a
                // positive whole number, which is stored as the id.
                if (text.Length == 0 && !f.Required) { stored = null; }
                else if (!long.TryParse(text, out var reference) || reference <= 0) { throw new ArgumentException("Select a valid " + f.Label + "."); }
                else stored = reference;
            }
            values[f.Key] = stored;
        }
        var email = values.GetValueOrDefault("email") as string;
        if (!string.IsNullOrEmpty(email) && !System.Net.Mail.MailAddress.TryCreate(email, out _)) throw new ArgumentException("Enter a valid email address.");
        // Time may be empty; otherwise it must be 24-hour HH:mm, so "09:30" passes and "9:30" does
        // not.
        if ((module == "hearings" || module == "consultations") && ((string)values["time"]! != "" && !TimeOnly.TryParseExact((string)values["time"]!, "HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _))) throw new ArgumentException("Time must use HH:mm.");
        // An ordinal comparison of yyyy-MM-dd strings follows calendar order, so a due date
        // earlier than the invoice date is refused.
        if (module == "invoices" && string.CompareOrdinal((string)values["due_date"]!, (string)values["date"]!) < 0) throw new ArgumentException("Due date cannot precede invoice date.");
        if (module == "employees" && ((string)values["appointment_date"]!).Length > 0 && ((string)values["end_date"]!).Length > 0 && string.CompareOrdinal((string)values["end_date"]!, (string)values["appointment_date"]!) < 0) throw new ArgumentException("Employee end date cannot precede appointment date.");
        var access = GetModuleAccess();
        using var tx = db.BeginTransaction();
        // Links into a module the user cannot view must keep their stored value. The comparison
        // uses the string forms of the stored and submitted values; a new record has none stored,
        // which reads "" like a blank link.
        foreach (var field in m.Fields.Where(field => field.Reference is not null && access.GetValueOrDefault(field.Reference) < ModuleAccess.View))
            if (!Equals(id is null ? "" : Convert.ToString(Scalar($"SELECT {field.Key} FROM {module} WHERE id=@id", new() { ["id"] = id }, tx)), Convert.ToString(values[field.Key])))
                throw new UnauthorizedAccessException("You need View permission for the linked " + Catalog.Get(field.Reference!).Title + " module.");
        // Consultations under an inquiry marked Closed or Lost cannot be saved until that inquiry
        // is reopened.
        if (module == "consultations")
        {
            var inquiryStatus = Scalar("SELECT status FROM inquiries WHERE id=@id", new() { ["id"] = values["inquiry_id"] }, tx) as string;
            if (inquiryStatus is "Closed" or "Lost") throw new InvalidOperationException("Reopen the inquiry before changing consultations.");
        }
        // Checked inside the transaction, so a record deleted after the form was opened is
        // reported rather than silently skipped.
        if (id is not null && Scalar("SELECT id FROM " + module + " WHERE id=@id", new() { ["id"] = id }, tx) is null) throw new InvalidOperationException("Record no longer exists.");
        // Once any payment exists against an invoice, the invoice is frozen, so the amounts
        // already paid keep matching it.
        if (module == "invoices" && id is not null && Convert.ToInt64(Scalar("SELECT COALESCE(SUM(amount),0) FROM payments WHERE invoice_id=@id", new() { ["id"] = id }, tx)) > 0) throw new InvalidOperationException("An invoice with payments cannot be edited. Preserve the financial record.");
        // Payments are insert-only and may not exceed the balance still owed. Example: an invoice
        // of 100000 (1,000.00) with 60000 already paid accepts at most 40000.
        if (module == "payments")
        {
            if (id is not null) throw new InvalidOperationException("Posted payments cannot be edited.");
            var invoiceAmount = Scalar("SELECT amount FROM invoices WHERE id=@id", new() { ["id"] = values["invoice_id"] }, tx) ?? throw new ArgumentException("Invoice does not exist.");
            var paid = Convert.ToInt64(Scalar("SELECT COALESCE(SUM(amount),0) FROM payments WHERE invoice_id=@id", new() { ["id"] = values["invoice_id"] }, tx));
            if ((long)values["amount"]! > Convert.ToInt64(invoiceAmount) - paid) throw new ArgumentException("Payment exceeds the outstanding invoice balance.");
        }
        // Expenses are insert-only as well; an edit request is refused.
        if (module == "expenses" && id is not null) throw new InvalidOperationException("Posted expenses cannot be edited.");
        // The number is allocated inside the same transaction, so the sequence update rolls back
        // if the insert fails.
        if (newCaseNumberToAssign)
            values["number"] = NextCaseReference(tx);
        if (module == "cases" && id is null)
            values["logged_at"] = DateTimeOffset.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
        var columns = values.Keys.ToArray();
        // Column names come from the Catalog field keys, not from input, and each value is passed
        // as a parameter named after its column.
        if (id is null)
            id = InsertId($"INSERT INTO {module}({string.Join(',', columns)}) VALUES({string.Join(',', columns.Select(c => "@" + c))})", values, tx);
        else
        {
            values["id"] = id;
            var condition = "";
            // An optional "_version" from the form adds an optimistic-concurrency condition. Every
            // update also increments version. Example: the form loaded version 3 while another
            // computer saved version 4, so the WHERE matches no rows and the save is refused.
            if (input.TryGetValue("_version", out var versionText))
            {
                if (!long.TryParse(versionText, out var expected) || expected < 1) throw new ArgumentException("Invalid record version.");
                values["expected_version"] = expected; condition = " AND version=@expected_version";
            }
            using var update = Command($"UPDATE {module} SET {string.Join(',', columns.Select(c => c + "=@" + c))},version=version+1 WHERE id=@id{condition}", values, tx);
            if (update.ExecuteNonQuery() != 1) throw new InvalidOperationException("This record changed on another computer. Refresh and review it before saving again.");
        }
        Audit("Saved " + module, id.Value.ToString(), tx); tx.Commit();
        return id.Value;
    }
    private string NextCaseReference(DbTransaction tx)
    {
        // Touching the firm row inside the transaction serializes case-number
        // allocation; each candidate is checked against existing references.
        Execute("UPDATE settings SET value=value WHERE key='firm'", tx: tx);
        // The counter is stored as a decimal string and starts from 0. Each candidate is
        // zero-padded to six digits, so counter 7 gives "CASE-000007", and values beyond 999999
        // simply get longer. Numbers already in use, in any case, are skipped, and the checked
        // addition throws on overflow.
        var current = Scalar("SELECT value FROM settings WHERE key=@key", new() { ["key"] = "case_reference_sequence" }, tx) as string;
        var counter = current is null ? 0L : long.Parse(current, System.Globalization.CultureInfo.InvariantCulture);
        string candidate;
        do
        {
            counter = checked(counter + 1);
            candidate = "CASE-" + counter.ToString("D6", System.Globalization.CultureInfo.InvariantCulture);
        } while (Scalar("SELECT id FROM cases WHERE lower(number)=lower(@number)", new() { ["number"] = candidate }, tx) is not null);
        UpsertSetting("case_reference_sequence", counter.ToString(System.Globalization.CultureInfo.InvariantCulture), tx);
        return candidate;
    }
    /// <summary>
    /// Runs one query of sub-selects, then removes each figure whose module the caller cannot view.
    /// Outstanding also needs payments visible, because it is invoices minus payments. Money
    /// figures are in hundredths.
    /// </summary>
    public Dictionary<string, object?> Dashboard()
    {
        var access = GetModuleAccess();
        var values = Query("SELECT (SELECT COUNT(*) FROM clients) AS Clients,\r\n(SELECT COUNT(*) FROM cases WHERE status NOT IN ('Closed','Archived')) AS Active_cases,\r\n(SELECT COUNT(*) FROM hearings WHERE date>=@today) AS Upcoming_hearings,\r\n(SELECT COUNT(*) FROM tasks WHERE due_date<@today AND status<>'Done') AS Overdue_tasks,\r\n(SELECT COALESCE(SUM(amount),0) FROM invoices)-(SELECT COALESCE(SUM(amount),0) FROM payments) AS Outstanding_INR,\r\n(SELECT COALESCE(SUM(amount),0) FROM payments) AS Received_INR,\r\n(SELECT COALESCE(SUM(amount),0) FROM expenses) AS Expenses_INR", new() { ["today"] = DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) })[0];
        foreach (var (result, module) in new[]
        {
            ("Clients", "clients"), ("Active_cases", "cases"), ("Upcoming_hearings", "hearings"), ("Overdue_tasks", "tasks"),
            ("Outstanding_INR", "invoices"), ("Received_INR", "payments"), ("Expenses_INR", "expenses")
        })
            if (access[module] < ModuleAccess.View) values.Remove(result);
        if (access["payments"] < ModuleAccess.View) values.Remove("Outstanding_INR");
        return values;
    }

    /// <summary>
    /// Closes the connection, then deletes each view copy, clearing its read-only attribute first.
    /// Files still locked or denied are left behind without an error.
    /// </summary>
    public void Dispose()
    {
        db.Dispose();
        foreach (var view in documentViews)
            try
            {
                foreach (var file in Directory.EnumerateFiles(view)) { File.SetAttributes(file, FileAttributes.Normal); File.Delete(file); }
                Directory.Delete(view);
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        documentViews.Clear();
    }

    /// <summary>
    /// Leaves out the stored file name and hash; callers reach the file itself only through
    /// DocumentPath, which verifies it.
    /// </summary>
    public List<Dictionary<string, object?>> Documents() { RequireModule("documents", ModuleAccess.View); return Query("SELECT id,case_id,name,created FROM documents ORDER BY id DESC"); }
    /// <summary>
    /// Needs document Add and case View permission. The source must have an allowed extension, be
    /// at most 100 MB and belong to an existing case. The file is copied under a GUID name that
    /// keeps the extension, while the original name is kept only in the database. The hash is taken
    /// from the copy, and if anything after the copy fails, the copy is deleted.
    /// </summary>
    public long ImportDocument(long caseId, string source)
    {
        RequireModule("documents", ModuleAccess.Add);
        RequireModule("cases", ModuleAccess.View);
        if (!File.Exists(source)) throw new FileNotFoundException("Select an existing document.");
        string[] allowed = [".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".txt", ".rtf", ".csv", ".jpg", ".jpeg", ".png", ".tif", ".tiff", ".odt", ".ods"];
        if (!allowed.Contains(Path.GetExtension(source), StringComparer.OrdinalIgnoreCase)) throw new ArgumentException("Import a supported PDF, Office, text, spreadsheet or image document. Executables and shortcuts are not allowed.");
        if (new FileInfo(source).Length > 100L * 1024 * 1024) throw new ArgumentException("Documents must be no larger than 100 MB.");
        if (Scalar("SELECT id FROM cases WHERE id=@id", new() { ["id"] = caseId }) is null) throw new ArgumentException("Select a valid case.");
        var name = Path.GetFileName(source);
        var copy = Guid.NewGuid().ToString("N") + Path.GetExtension(source);
        var destination = Path.Combine(root, "documents", copy);
        File.Copy(source, destination);
        try
        {
            var hash = DocumentHash(destination);
            using var tx = db.BeginTransaction();
            // Last-insert-id is connection state and is not portable across pooled
            // server connections; return the real identity under every provider.
            var id = InsertId("INSERT INTO documents(case_id,name,file,sha256,created) VALUES(@case,@name,@file,@hash,@at)", new() { ["case"] = caseId, ["name"] = name, ["file"] = copy, ["hash"] = hash, ["at"] = DateTimeOffset.UtcNow.ToString("O") }, tx);
            Audit("Document imported", id.ToString(), tx); tx.Commit();
            return id;
        }
        catch { File.Delete(destination); throw; }
    }
    /// <summary>
    /// Hashes the file again on every open and compares it with the stored SHA-256, so a missing or
    /// altered file is reported instead of returned. Each successful open is audited.
    /// </summary>
    public string DocumentPath(long id)
    {
        RequireModule("documents", ModuleAccess.View);
        var rows = Query("SELECT file,sha256 FROM documents WHERE id=@id", new() { ["id"] = id });
        if (rows.Count == 0) throw new ArgumentException("Document does not exist.");
        var path = SafeDocumentPath(root, (string)rows[0]["file"]!);
        if (!File.Exists(path) || DocumentHash(path) != (string)rows[0]["sha256"]!) throw new InvalidDataException("Document is missing or its integrity check failed. Restore a trusted backup.");
        Audit("Document opened", id.ToString());
        return path;
    }
    /// <summary>
    /// Copies the verified file into its own temporary folder and marks it read-only, so edits in a
    /// viewer cannot reach the stored document. The folder is recorded for removal on Dispose.
    /// </summary>
    public string CreateDocumentViewCopy(long id)
    {
        var source = DocumentPath(id);
        var view = Path.Combine(Path.GetTempPath(), "PririZo-view-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(view);
        documentViews.Add(view);
        var destination = Path.Combine(view, Path.GetFileName(source));
        File.Copy(source, destination);
        File.SetAttributes(destination, FileAttributes.ReadOnly);
        return destination;
    }
    /// <summary>
    /// Accepts only a bare file name with no colon or slash of either kind. Example: "sub/a.pdf" is
    /// rejected, and "a.pdf" maps to &lt;directory&gt;/documents/a.pdf.
    /// </summary>
    private static string SafeDocumentPath(string directory, string file)
    {
        if (string.IsNullOrWhiteSpace(file) || file != Path.GetFileName(file) || file.Contains(':') || file.Contains('/') || file.Contains('\\')) throw new InvalidDataException("Unsafe document path.");
        return Path.Combine(directory, "documents", file);
    }
    /// <summary>
    /// Returns uppercase hex; stored hashes come from this same method, so comparing the strings is
    /// enough.
    /// </summary>
    private static string DocumentHash(string path) { using var stream = File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(stream)); }

    /// <summary>
    /// Quotes every field and doubles any quote inside it. A value starting with =, +, -, @, a tab
    /// or a carriage return also gets a leading apostrophe, so spreadsheets read it as text.
    /// Example: =SUM(A1) becomes "'=SUM(A1)".
    /// </summary>
    internal static string Csv(string value) => value.Length > 0 && "=+-@\t\r".Contains(value[0])
        ? "\"'" + value.Replace("\"", "\"\"") + "\""
        : "\"" + value.Replace("\"", "\"\"") + "\"";

    public void ExportCsv(string module, string destination) => ExportCsvCore(module, destination, null);
    public void ExportCsv(string module, string destination, IReadOnlyCollection<long> recordIds) =>
        ExportCsvCore(module, destination, recordIds ?? throw new ArgumentNullException(nameof(recordIds)));
    private void ExportCsvCore(string module, string destination, IReadOnlyCollection<long>? recordIds)
    {
        RequireModule(module, ModuleAccess.Edit);
        var m = Catalog.Get(module);
        var selectedIds = recordIds is null ? null : recordIds.Distinct().OrderByDescending(id => id).ToArray();
        if (selectedIds is not null && selectedIds.Any(id => id <= 0)) throw new ArgumentException("Invalid export selection.");
        string[] columns = ["id", .. m.Fields.Select(f => f.Key)]; var money = m.Fields.Where(f => f.Kind == "money").Select(f => f.Key).ToHashSet();
        var temporary = destination + ".partial-" + Guid.NewGuid().ToString("N");
        long rows = 0;
        try
        {
            using (var writer = new StreamWriter(temporary, false, new System.Text.UTF8Encoding(true)))
            {
                writer.WriteLine(string.Join(',', columns.Select(Csv)));
                // With no selection, the loop runs once with a null batch, which means a single
                // query without a WHERE clause.
                foreach (var batch in selectedIds is null ? [null!] : selectedIds.Chunk(500))
                {
                    var parameters = batch is null ? null : batch.Select((id, i) => ("e" + i, (object?)id)).ToDictionary(x => x.Item1, x => x.Item2);
                    var filter = batch is null ? "" : " WHERE id IN (" + string.Join(',', parameters!.Keys.Select(k => "@" + k)) + ")";
                    using var command = Command("SELECT * FROM " + module + filter + " ORDER BY id DESC", parameters);
                    using var reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        // Example: a stored amount of 125050 is written as 1250.50, formatted the
                        // same way in every culture.
                        writer.WriteLine(string.Join(',', columns.Select(c => Csv(money.Contains(c) ? (Convert.ToDecimal(reader[c]) / 100).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : Convert.ToString(reader[c], System.Globalization.CultureInfo.InvariantCulture) ?? ""))));
                        rows++;
                    }
                }
            }
            Audit("Exported " + module, rows.ToString());
            File.Move(temporary, destination, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// On SQLite the live database is copied with the online backup API; other providers get a
    /// portable SQLite copy. Documents are listed from the copied database, checked against their
    /// hashes and copied beside it with a manifest, and the folder is zipped. An existing
    /// destination is never overwritten, and the working folder is deleted whatever happens.
    /// </summary>
    public void Backup(string destination)
    {
        Require(owner: true, licenseExempt: false);
        var directory = Path.Combine(Path.GetTempPath(), "LegalDesk-backup-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(directory);
        try
        {
            if (db is not SqliteConnection sqlite)
            {
                CreatePortableSnapshot(directory);
            }
            else
            {
            // SQLite backup is consistent even if another connection is active; WAL and journal files are not copied directly.
            var targetConnectionString = new SqliteConnectionStringBuilder { DataSource = Path.Combine(directory, "legaldesk.sqlite"), Pooling = false }.ToString();
            using var target = new SqliteConnection(targetConnectionString);
            target.Open(); sqlite.BackupDatabase(target);
            }
            Directory.CreateDirectory(Path.Combine(directory, "documents"));
            // The document list is read from the copy rather than the live database, so the files
            // archived match the database archived with them.
            using var verification = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(directory, "legaldesk.sqlite"), Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
            verification.Open(); using var command = verification.CreateCommand(); command.CommandText = "SELECT file,sha256 FROM documents";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var file = reader.GetString(0); var source = SafeDocumentPath(root, file);
                if (!File.Exists(source) || DocumentHash(source) != reader.GetString(1)) throw new InvalidDataException("A document is missing or damaged. Backup aborted.");
                File.Copy(source, SafeDocumentPath(directory, file));
            }
            File.WriteAllText(Path.Combine(directory, "manifest.json"), JsonSerializer.Serialize(new { format = "PririZo", version = 1, createdAt = DateTimeOffset.UtcNow }));
            if (File.Exists(destination)) throw new IOException("Choose a new backup filename; existing backups are preserved.");
            ZipFile.CreateFromDirectory(directory, destination, CompressionLevel.Optimal, false); Audit("Backup created", Path.GetFileName(destination));
        }
        finally { Directory.Delete(directory, true); if (Directory.Exists(directory + ".licensing")) Directory.Delete(directory + ".licensing", true); }
    }
    public void Restore(string archive)
    {
        // A restore keeps the current data (moved aside or backed up) after the
        // archive passes integrity, schema and document hash validation.
        Require(owner: true, licenseExempt: false);
        // The stage is a sibling of the data directory, so the later Directory.Move calls stay on
        // the same volume.
        var stage = root + ".restore-" + Guid.NewGuid().ToString("N"); Directory.CreateDirectory(stage);
        var swapped = false;
        try
        {
            using (var zip = ZipFile.OpenRead(archive))
            {
                // The same limits as for cloud archives apply: at most 100,000 entries and 10 GiB
                // uncompressed. Only the manifest, the database, the documents folder and flat
                // files directly inside it are accepted; cloud.json is not.
                if (zip.Entries.Count > 100000 || zip.Entries.Sum(e => e.Length) > 10L * 1024 * 1024 * 1024) throw new InvalidDataException("Backup is too large.");
                foreach (var entry in zip.Entries)
                    if (entry.FullName != "manifest.json" && entry.FullName != "legaldesk.sqlite" && (!entry.FullName.StartsWith("documents/", StringComparison.Ordinal) || entry.FullName[10..] != Path.GetFileName(entry.FullName[10..]) || entry.FullName.Length <= 10 || entry.FullName.Contains('\\') || entry.FullName.Contains(':')) && entry.FullName != "documents/")
                        throw new InvalidDataException("Backup contains an unexpected path.");
                ZipFileExtensions.ExtractToDirectory(zip, stage);
            }
            // The manifest must carry the backup format tag that Backup writes, with version 1.
            using (var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(stage, "manifest.json"))))
                if (manifest.RootElement.GetProperty("format").GetString() != "PririZo" || manifest.RootElement.GetProperty("version").GetInt32() != 1) throw new InvalidDataException("Unsupported backup format.");
            using (var candidate = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(stage, "legaldesk.sqlite"), Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString()))
            {
                candidate.Open();
                using (var check = candidate.CreateCommand())
                {
                    check.CommandText = "PRAGMA integrity_check"; if ((string)check.ExecuteScalar()! != "ok") throw new InvalidDataException("Backup database integrity failed.");
                    // Schema versions 1 to 6 are accepted; older ones are migrated by the store
                    // that is opened on the stage next.
                    check.CommandText = "PRAGMA user_version"; var backupVersion = Convert.ToInt32(check.ExecuteScalar()); if (backupVersion is < 1 or > 6) throw new InvalidDataException("Backup schema is incompatible.");
                    check.CommandText = "PRAGMA foreign_key_check";
                    using (var relations = check.ExecuteReader()) if (relations.Read()) throw new InvalidDataException("Backup relationships are invalid.");
                    // A backup without an active Owner would leave no one able to sign in after
                    // the swap, so it is refused.
                    check.CommandText = "SELECT COUNT(*) FROM users WHERE role='Owner' AND active=1"; if (Convert.ToInt64(check.ExecuteScalar()) < 1) throw new InvalidDataException("Backup has no active owner.");
                    check.CommandText = "SELECT file,sha256 FROM documents"; using var docs = check.ExecuteReader(); while (docs.Read()) { var path = SafeDocumentPath(stage, docs.GetString(0)); if (!File.Exists(path) || DocumentHash(path) != docs.GetString(1)) throw new InvalidDataException("Backup document integrity failed."); }
                }
            }
            // Opening and disposing a store on the stage brings its schema up to the current
            // version before it replaces the live data.
            using (new DeskStore(stage)) { /* migrates backup to current schema before replacement */ }
            // Server databases are not replaced file by file; their rows are rewritten in place,
            // and everyone is signed out.
            if (provider != DatabaseProvider.SQLite)
            {
                RestoreServerSnapshot(stage);
                session = null;
                return;
            }
            var preRestore = root + ".before-restore-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N")[..6];
            // The connection is closed before the move so the database file is free. The old data
            // goes to a timestamped "before-restore" folder; if moving the stage in fails, the old
            // folder is moved back.
            db.Close(); swapped = true; Directory.Move(root, preRestore);
            try { Directory.Move(stage, root); }
            catch { Directory.Move(preRestore, root); throw; }
            // swapped is cleared only after the reopen succeeds, so the finally block reopens the
            // connection if anything in between threw.
            db.Open(); swapped = false; session = null;
        }
        finally { if (swapped) db.Open(); if (Directory.Exists(stage)) Directory.Delete(stage, true); if (Directory.Exists(stage + ".licensing")) Directory.Delete(stage + ".licensing", true); }
    }
    public FirmProfile? Profile { get { Require(licenseExempt: false); return Scalar("SELECT value FROM settings WHERE key='firm_profile'") is string text ? JsonSerializer.Deserialize<FirmProfile>(text) : null; } }
    public void Setup(FirmProfile profile, string username, string password) { profile = profile.Validated(); SetupCore(profile.Name, username, password, JsonSerializer.Serialize(profile)); }
    /// <summary>
    /// Needs only owner rights until a licence file exists, so a new installation can complete its
    /// profile first; after that the licence write check applies too. The profile and the firm name
    /// row change in one transaction.
    /// </summary>
    public void SaveProfile(FirmProfile profile)
    {
        Require(owner: true, licenseExempt: false);
        if (File.Exists(Path.Combine(licenseDirectory, "license.json")) || Directory.Exists(Path.Combine(licenseDirectory, "licenses")) && Directory.EnumerateFiles(Path.Combine(licenseDirectory, "licenses"), "*.json").Any()) Require(write: true, owner: true);
        profile = profile.Validated(); using var tx = db.BeginTransaction();
        UpsertSetting("firm_profile", JsonSerializer.Serialize(profile), tx);
        Execute("UPDATE settings SET value=@name WHERE key='firm'", new() { ["name"] = profile.Name }, tx);
        Audit("Firm profile updated", profile.Name, tx); tx.Commit();
    }
    /// <summary>
    /// Needs no session, because it also runs during setup. The payload may be at most 8,192 bytes
    /// and the signature exactly 64 bytes, verified with the embedded key or the override. The
    /// claims must name this purpose and device, the lowercase hex SHA-256 of the secret and, when
    /// given, the registration id. The proof must be unexpired, issued no more than 60 seconds
    /// ahead of now, and valid for a positive span of at most 30 minutes.
    /// </summary>
    public GoogleOwner VerifyGoogleOwner(JsonElement envelope, string secret, string purpose = "legaldesk.google-owner", string? registrationId = null)
    {
        var payload = Convert.FromBase64String(envelope.GetProperty("payload").GetString()!);
        var signature = Convert.FromBase64String(envelope.GetProperty("signature").GetString()!);
        if (payload.Length > 8192 || signature.Length != 64) throw new InvalidDataException("Invalid owner verification size.");
        using var key = ECDsa.Create();
        using var keyResource = typeof(DeskStore).Assembly.GetManifestResourceStream("LegalDesk.Core.license-public.pem")!;
        using var keyReader = new StreamReader(keyResource);
        key.ImportFromPem((publicKeyOverride ?? keyReader.ReadToEnd()).AsSpan());
        if (!key.VerifyData(payload, signature, HashAlgorithmName.SHA256)) throw new InvalidDataException("Owner verification signature is invalid.");
        using var document = JsonDocument.Parse(payload);
        var root = document.RootElement;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var issued = root.GetProperty("issuedAt").GetInt64();
        var expires = root.GetProperty("expiresAt").GetInt64();
        if (root.GetProperty("purpose").GetString() != purpose ||
            root.GetProperty("device").GetString() != DeviceCode ||
            root.GetProperty("credentialHash").GetString() != Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(secret))).ToLowerInvariant() ||
            expires <= now || issued > now + 60000 || expires - issued > 1800000 || expires <= issued ||
            registrationId is not null && root.GetProperty("registrationId").GetString() != registrationId)
            throw new InvalidDataException("Owner verification expired or belongs to another installation.");
        var subject = root.GetProperty("subject").GetString() ?? "";
        var email = root.GetProperty("email").GetString() ?? "";
        if (subject.Length is < 1 or > 255 || email.Length is < 3 or > 200 || !System.Net.Mail.MailAddress.TryCreate(email, out var mail) || mail.Address != email)
            throw new InvalidDataException("Invalid verified owner identity.");
        return new GoogleOwner(subject, email, root.GetProperty("name").GetString() ?? "");
    }
    /// <summary>
    /// The order keeps local state untouched until the server confirms. The proof is checked
    /// locally first, and the profile email must equal the Google email. Hash is called only to
    /// validate the password before any network call. The server's owner receipt must carry the
    /// same subject and email. Registration credentials are written before setup, and the new owner
    /// is then signed in.
    /// </summary>
    public async Task CompleteGoogleRegistrationAsync(FirmProfile profile, string password, string secret, JsonElement proof, bool consent, GoogleOnboardingClient client, CancellationToken cancellation = default)
    {
        if (!NeedsSetup) throw new InvalidOperationException("Firm setup is already complete. Sign in locally.");
        if (!consent) throw new ArgumentException("Confirm the Primary Owner and registration consent.");
        profile = profile.Validated();
        var owner = VerifyGoogleOwner(proof, secret);
        if (profile.Email != owner.Email) throw new ArgumentException("Use the verified Google email as the firm communication address.");
        Hash(password);
        var response = await client.RequestAsync("registrations", new { device = DeviceCode, credentialSecret = secret, profile, consent = true, enableTrial = true, proof }, cancellation);
        var registrationId = response.GetProperty("id").GetString() ?? throw new InvalidDataException("Missing firm registration ID.");
        var ownerReceipt = response.GetProperty("ownerReceipt");
        var confirmedOwner = VerifyGoogleOwner(ownerReceipt, secret, "legaldesk.owner-registration", registrationId);
        if (confirmedOwner.Subject != owner.Subject || confirmedOwner.Email != owner.Email) throw new InvalidDataException("Registration owner did not match the verified Google account.");
        WriteRegistration(new RegistrationCredentials("https://203.0.113.10:8443", secret,
            registrationId, response.GetProperty("status").GetString() ?? "PENDING", null, null));
        SetupCore(profile.Name, owner.Email, password, JsonSerializer.Serialize(profile), JsonSerializer.Serialize(confirmedOwner));
        Login(owner.Email, password);
    }
    /// <summary>
    /// Needs owner rights; returns null when the firm was set up without a Google-verified owner.
    /// </summary>
    public GoogleOwner? PrimaryOwner { get { Require(owner:true, licenseExempt: false); return Scalar("SELECT value FROM settings WHERE key='google_primary_owner'") is string text ? JsonSerializer.Deserialize<GoogleOwner>(text) : null; } }
    /// <summary>
    /// Does nothing without a verified Primary Owner. Otherwise, when the target account's username
    /// matches the owner email (case-insensitively), only that account's own session may change it.
    /// </summary>
    private void ProtectPrimaryOwner(long id)
    {
        if (Scalar("SELECT value FROM settings WHERE key='google_primary_owner'") is not string text) return;
        var primary = JsonSerializer.Deserialize<GoogleOwner>(text)!;
        var username = Scalar("SELECT username FROM users WHERE id=@id", new() { ["id"] = id }) as string;
        if (username is not null && username.Equals(primary.Email, StringComparison.OrdinalIgnoreCase) && session?.Id != id) throw new UnauthorizedAccessException("Only the Primary Owner can change their own credentials or access. Ownership transfer is not available in this release.");
    }
    private void InitializeLicensing(string deviceIdentity)
    {
        licenseDirectory = root + ".licensing"; Directory.CreateDirectory(licenseDirectory);
        DeviceCode = InstallationDeviceCode(root, deviceIdentity);
    }
    // Device authorization is bound to this installation's independent key,
    // not the user database.  Restoring or migrating firm data must not
    // disable a still-valid paid license.
    public static string InstallationDeviceCode(string dataDirectory, string deviceIdentity)
    {
        // A random GUID is written to installation.txt once. The code is the uppercase hex SHA-256
        // of "identity|GUID", so a new licensing folder or a different machine identity gives a
        // new code, and licences issued for the old code no longer validate.
        var directory = Path.GetFullPath(dataDirectory) + ".licensing";
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "installation.txt");
        if (!File.Exists(path)) File.WriteAllText(path, Guid.NewGuid().ToString("N"));
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(deviceIdentity + "|" + File.ReadAllText(path))));
    }
    public LicenseInfo LicenseState
    {
        get
        {
            // The server-disabled marker skips cached yearly licences and leaves only the trial.
            // Otherwise up to 1,000 licence files plus license.json are read; files over 32,000
            // bytes or failing validation are skipped. Reading this property also updates
            // last-seen.txt through ValidateLicense.
            var bundledTrial = ReadTrialLicense();
            if (File.Exists(Path.Combine(licenseDirectory, "server-disabled.txt")))
                return bundledTrial ?? new(false, "No active license — search and view only. Open Subscription & payment for activation options.", null, null, null);
            var licenseFiles = new List<string>();
            var singleton = Path.Combine(licenseDirectory, "license.json");
            if (File.Exists(singleton)) licenseFiles.Add(singleton);
            var directory = Path.Combine(licenseDirectory, "licenses");
            if (Directory.Exists(directory)) licenseFiles.AddRange(Directory.EnumerateFiles(directory, "*.json").Take(1000));
            if (licenseFiles.Count == 0) return bundledTrial ?? new(false, "No active trial or yearly license — search and view only. Open Subscription & payment for activation options.", null, null, null);
            var licenses = new List<LicenseInfo>();
            foreach (var path in licenseFiles)
                try { if (new FileInfo(path).Length <= 32000) licenses.Add(ValidateLicense(File.ReadAllText(path))); }
                catch (Exception ex) when (ex is JsonException or System.Security.Cryptography.CryptographicException or FormatException or ArgumentException or InvalidDataException or IOException) { }
            // The latest-expiring writable license wins; otherwise a writable trial,
            // then a license that starts later, then the latest-expiring one.
            return licenses.Where(l => l.CanWrite).OrderByDescending(l => l.Expires).FirstOrDefault()
                ?? (bundledTrial?.CanWrite == true ? bundledTrial : null)
                ?? licenses.Where(l => l.Starts is { } start && start > todayProvider()).OrderBy(l => l.Starts).FirstOrDefault()
                ?? licenses.OrderByDescending(l => l.Expires).FirstOrDefault()
                ?? new(false, "Invalid license — search and view only", null, null, null);
        }
    }

    /// <summary>
    /// Returns the latest expiry among cached licences whose signature and device are valid,
    /// including expired or not-yet-started ones, or null when there are none.
    /// </summary>
    public DateOnly? CachedPaidThrough
    {
        get
        {
            Require(owner: true, licenseExempt: false);
            var files = new List<string>();
            var singleton = Path.Combine(licenseDirectory, "license.json");
            if (File.Exists(singleton)) files.Add(singleton);
            var directory = Path.Combine(licenseDirectory, "licenses");
            if (Directory.Exists(directory)) files.AddRange(Directory.EnumerateFiles(directory, "*.json").Take(1000));
            DateOnly? paidThrough = null;
            foreach (var path in files)
                try { if (new FileInfo(path).Length <= 32000) { var expires = ValidateLicense(File.ReadAllText(path)).Expires; if (expires is { } value && (paidThrough is null || value > paidThrough.Value)) paidThrough = value; } }
                catch (Exception ex) when (ex is JsonException or System.Security.Cryptography.CryptographicException or FormatException or ArgumentException or InvalidDataException or IOException) { }
            return paidThrough;
        }
    }

    /// <summary>
    /// Checks the signature, the device, the id and firm, and the yyyy-MM-dd dates. Trial periods
    /// must be exactly 30 days long; yearly licences must have no kind and run exactly one year. A
    /// clock earlier than the last day recorded in last-seen.txt makes the result read-only and
    /// leaves the file unchanged; otherwise today's date is written there.
    /// </summary>
    private LicenseInfo ValidateLicense(string text, bool trial = false)
    {
        var envelope = JsonSerializer.Deserialize<LicenseEnvelope>(text) ?? throw new InvalidDataException("License is empty.");
        var payload = Convert.FromBase64String(envelope.Payload); var signature = Convert.FromBase64String(envelope.Signature);
        using var key = ECDsa.Create();
        using var resource = typeof(DeskStore).Assembly.GetManifestResourceStream("LegalDesk.Core.license-public.pem") ?? throw new InvalidDataException("Verification key missing.");
        using var reader = new StreamReader(resource);
        key.ImportFromPem((publicKeyOverride ?? reader.ReadToEnd()).AsSpan());
        if (!key.VerifyData(payload, signature, HashAlgorithmName.SHA256)) throw new InvalidDataException("License signature is invalid.");
        var item = JsonSerializer.Deserialize<LicensePayload>(payload) ?? throw new InvalidDataException("Invalid license payload.");
        if (item.Device != DeviceCode) throw new InvalidDataException("License belongs to another installation.");
        if (string.IsNullOrWhiteSpace(item.Id) || string.IsNullOrWhiteSpace(item.Firm)) throw new InvalidDataException("License identity is missing.");
        var starts = DateOnly.ParseExact(item.Starts, "yyyy-MM-dd");
        var expires = DateOnly.ParseExact(item.Expires, "yyyy-MM-dd");
        if (trial)
        {
            // Trial periods last exactly 30 days.
            if (item.Kind is not ("trial" or "trial-extension") || expires != starts.AddDays(30)) throw new InvalidDataException("Invalid desktop trial period.");
        }
        else if (item.Kind is not null || expires != starts.AddYears(1)) throw new InvalidDataException("Only yearly licenses are accepted.");
        var today = todayProvider();
        var seen = Path.Combine(licenseDirectory, "last-seen.txt");
        if (File.Exists(seen) && DateOnly.TryParseExact(File.ReadAllText(seen), "yyyy-MM-dd", out var last) && today < last) return new(false, "System date moved backwards. Correct the clock to enable editing.", expires, item.Firm, starts);
        File.WriteAllText(seen, today.ToString("yyyy-MM-dd"));
        if (trial)
        {
            // The expiry date is exclusive. Example: start S and expiry S+30; on day S+29 the
            // result reads "1 day remaining" and is writable, and on S+30 the trial has ended. The
            // "through" date shown is the expiry minus one day.
            var remaining = expires.DayNumber - today.DayNumber;
            var label = item.Kind == "trial-extension" ? "Trial extension" : "Free trial";
            var status = today < starts ? $"{label} starts {starts:dd-MM-yyyy} — search and view only"
                : today >= expires ? label + " ended — search and view only. Open Subscription & payment for access options."
                : $"{label} • {remaining} {(remaining == 1 ? "day" : "days")} remaining • through {expires.AddDays(-1):dd-MM-yyyy}";
            return new(today >= starts && today < expires, status, expires, item.Firm, starts);
        }
        // A yearly licence is writable only while start ≤ today < expiry.
        if (today < starts) return new(false, "License starts " + starts.ToString("dd-MM-yyyy"), expires, item.Firm, starts);
        if (today >= expires) return new(false, "License expired " + expires.ToString("dd-MM-yyyy") + " — search and view only", expires, item.Firm, starts);
        return new(true, "Yearly license active until " + expires.AddDays(-1).ToString("dd-MM-yyyy"), expires, item.Firm, starts);
    }
    public void ImportLicense(string path) => ImportLicenseText(File.ReadAllText(path));
    /// <summary>
    /// Needs owner rights and accepts at most 32,000 characters. The file is named after the
    /// SHA-256 of its text, so importing the same licence twice changes nothing and adds no second
    /// audit row. It is written through a ".tmp" file and a move, and any server-disabled marker is
    /// cleared.
    /// </summary>
    public void ImportLicenseText(string text)
    {
        Require(owner: true, licenseExempt: false);
        if (text.Length > 32000) throw new InvalidDataException("Invalid license file size.");
        var validity = ValidateLicense(text);
        // A license that starts in the future is accepted so that an early
        // renewal can be cached before the current one expires.
        if (!validity.CanWrite && !(validity.Starts is { } start && start > todayProvider() &&
            validity.Message.StartsWith("License starts ", StringComparison.Ordinal)))
            throw new InvalidDataException(validity.Message);
        var directory = Path.Combine(licenseDirectory, "licenses"); Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text))) + ".json");
        var changed = !File.Exists(path);
        if (changed) { File.WriteAllText(path + ".tmp", text); File.Move(path + ".tmp", path, true); }
        var disabled = Path.Combine(licenseDirectory, "server-disabled.txt"); if (File.Exists(disabled)) File.Delete(disabled);
        if (changed) Audit("Yearly license cached", validity.Expires?.ToString("yyyy-MM-dd") ?? "");
    }

    /// <summary>
    /// Employee-grantable modules are the Catalog modules not marked owner-only, plus "documents".
    /// </summary>
    private static IEnumerable<string> EmployeeModules => Catalog.Modules.Where(module => !module.OwnerOnly).Select(module => module.Key).Append("documents");
    /// <summary>
    /// Reading your own map needs only a session and uses the role that Require just refreshed;
    /// reading another account's map needs owner rights.
    /// </summary>
    public Dictionary<string, ModuleAccess> GetModuleAccess(long? userId = null)
    {
        Require(owner: userId is not null, licenseExempt: false);
        var target = userId ?? session!.Id;
        var role = userId is null ? session!.Role : Enum.Parse<LocalRole>(Scalar("SELECT role FROM users WHERE id=@id", new() { ["id"] = target }) as string ?? throw new ArgumentException("Account does not exist."));
        return ReadModuleAccess(target, role);
    }

    /// <summary>
    /// Owners ignore any stored map. With no stored map, every module gets the role's ceiling. With
    /// a map, a missing module takes the enum's zero value, an undefined value becomes None, and
    /// everything is capped at the ceiling: View for Viewers, Edit otherwise. Example: a Viewer
    /// stored with Edit on cases gets View.
    /// </summary>
    private Dictionary<string, ModuleAccess> ReadModuleAccess(long id, LocalRole role)
    {
        var stored = role == LocalRole.Owner ? null
            : Scalar("SELECT value FROM settings WHERE key=@key", new() { ["key"] = "module_access:" + id }) as string;
        var permissions = stored is null ? null
            : JsonSerializer.Deserialize<Dictionary<string, ModuleAccess>>(stored) ?? throw new InvalidDataException("Invalid employee module permissions.");
        var ceiling = role == LocalRole.Viewer ? ModuleAccess.View : ModuleAccess.Edit;
        return EmployeeModules.ToDictionary(key => key, key =>
        {
            var level = permissions is null ? ceiling : permissions.GetValueOrDefault(key);
            return !Enum.IsDefined(level) ? ModuleAccess.None : (ModuleAccess)Math.Min((int)level, (int)ceiling);
        });
    }

    /// <summary>
    /// Licence-exempt like the other access settings; only Staff and Viewer accounts can receive a
    /// module map.
    /// </summary>
    public void SetModuleAccess(long id, Dictionary<string, ModuleAccess> permissions)
    {
        Require(write: true, owner: true, licenseExempt: true);
        using var tx = db.BeginTransaction();
        var role = Scalar("SELECT role FROM users WHERE id=@id", new() { ["id"] = id }, tx) as string;
        if (role is null or "Owner") throw new ArgumentException("Select a Staff or Viewer account.");
        WriteModuleAccess(id, permissions, tx);
        tx.Commit();
    }

    /// <summary>
    /// Every key must be an employee module and every value a defined level. The whole map replaces
    /// the earlier one.
    /// </summary>
    private void WriteModuleAccess(long id, Dictionary<string, ModuleAccess> permissions, DbTransaction tx)
    {
        if (permissions.Any(entry => !EmployeeModules.Contains(entry.Key) || !Enum.IsDefined(entry.Value))) throw new ArgumentException("Choose valid permissions for employee modules.");
        UpsertSetting("module_access:" + id, JsonSerializer.Serialize(permissions), tx);
        Audit("Employee module permissions changed", id.ToString(), tx);
    }

    /// <summary>
    /// "documents" skips the Catalog lookup and is never owner-only. Add and above count as writes,
    /// so the licence, recovery and Viewer checks apply. Owner-only modules need the Owner role and
    /// skip the per-module map.
    /// </summary>
    private void RequireModule(string module, ModuleAccess minimum)
    {
        var ownerOnly = module != "documents" && Catalog.Get(module).OwnerOnly;
        Require(write: minimum >= ModuleAccess.Add, owner: ownerOnly);
        if (!ownerOnly && ReadModuleAccess(session!.Id, session.Role).GetValueOrDefault(module) < minimum)
            throw new UnauthorizedAccessException("Your account does not have permission for this module or action.");
    }

    /// <summary>
    /// Adds the version column used by Save's concurrency check to the original tables, and creates
    /// the courts, employees, inquiries and consultations tables.
    /// </summary>
    private void MigrateVersion2()
    {
        using var tx = db.BeginTransaction();
        foreach (var table in new[] { "clients", "cases", "hearings", "tasks", "invoices", "payments", "expenses" })
            Execute($"ALTER TABLE {table} ADD COLUMN version INTEGER NOT NULL DEFAULT 1", tx: tx);
        Execute("""
CREATE TABLE courts(id INTEGER PRIMARY KEY,name TEXT NOT NULL,category TEXT NOT NULL,state TEXT NOT NULL DEFAULT '',district TEXT NOT NULL DEFAULT '',bench TEXT NOT NULL DEFAULT '',jurisdiction TEXT NOT NULL DEFAULT '',status TEXT NOT NULL CHECK(status IN('Active','Archived')),version INTEGER NOT NULL DEFAULT 1);
CREATE TABLE employees(id INTEGER PRIMARY KEY,name TEXT NOT NULL,email TEXT NOT NULL DEFAULT '',phone TEXT NOT NULL DEFAULT '',designation TEXT NOT NULL DEFAULT '',appointment_date TEXT NOT NULL DEFAULT '',end_date TEXT NOT NULL DEFAULT '',status TEXT NOT NULL CHECK(status IN('Active','On leave','Inactive')),version INTEGER NOT NULL DEFAULT 1);
CREATE TABLE inquiries(id INTEGER PRIMARY KEY,name TEXT NOT NULL,organization TEXT NOT NULL DEFAULT '',email TEXT NOT NULL DEFAULT '',phone TEXT NOT NULL DEFAULT '',address TEXT NOT NULL DEFAULT '',source TEXT NOT NULL DEFAULT '',practice_area TEXT NOT NULL DEFAULT '',summary TEXT NOT NULL,priority TEXT NOT NULL,status TEXT NOT NULL,client_id INTEGER REFERENCES clients(id),version INTEGER NOT NULL DEFAULT 1);
CREATE TABLE consultations(id INTEGER PRIMARY KEY,inquiry_id INTEGER NOT NULL REFERENCES inquiries(id),date TEXT NOT NULL,time TEXT NOT NULL,assigned_to TEXT NOT NULL DEFAULT '',purpose TEXT NOT NULL,status TEXT NOT NULL,notes TEXT NOT NULL DEFAULT '',outcome TEXT NOT NULL DEFAULT '',version INTEGER NOT NULL DEFAULT 1);
CREATE INDEX consultations_date ON consultations(date);
CREATE INDEX consultations_inquiry ON consultations(inquiry_id);
CREATE INDEX inquiries_status ON inquiries(status);
PRAGMA user_version=2;
""", tx: tx);
        tx.Commit();
    }

    /// <summary>
    /// Returns the existing client id when the inquiry was already converted, without checking the
    /// version. The reader is closed before other commands run on the connection. A client matching
    /// by name, or by a non-empty email or phone, blocks the conversion unless duplicates are
    /// acknowledged. The new client and the version-guarded inquiry update commit together.
    /// </summary>
    public long ConvertInquiry(long inquiryId, long expectedVersion, bool acknowledgeDuplicates)
    {
        RequireModule("inquiries", ModuleAccess.Edit); RequireModule("clients", ModuleAccess.Add);
        using var tx = db.BeginTransaction();
        using var command = Command("SELECT * FROM inquiries WHERE id=@id", new() { ["id"] = inquiryId }, tx);
        using var reader = command.ExecuteReader();
        if (!reader.Read()) throw new ArgumentException("Inquiry not found.");
        if (!reader.IsDBNull(reader.GetOrdinal("client_id"))) return reader.GetInt64(reader.GetOrdinal("client_id"));
        var name = reader.GetString(reader.GetOrdinal("name")); var email = reader.GetString(reader.GetOrdinal("email")); var phone = reader.GetString(reader.GetOrdinal("phone"));
        var address = reader.GetString(reader.GetOrdinal("address")); var summary = reader.GetString(reader.GetOrdinal("summary")); var status = reader.GetString(reader.GetOrdinal("status")); var version = reader.GetInt64(reader.GetOrdinal("version"));
        reader.Close();
        if (version != expectedVersion) throw new InvalidOperationException("Inquiry changed. Refresh before converting it.");
        if (status is "Closed" or "Lost") throw new InvalidOperationException("Reopen the inquiry before converting it.");
        var duplicates = Convert.ToInt64(Scalar("SELECT COUNT(*) FROM clients WHERE lower(name)=lower(@name) OR (@email<>'' AND lower(email)=lower(@email)) OR (@phone<>'' AND phone=@phone)", new() { ["name"] = name, ["email"] = email, ["phone"] = phone }, tx));
        if (duplicates > 0 && !acknowledgeDuplicates) throw new InvalidOperationException("Possible existing client match. Review the client directory and explicitly acknowledge duplicates before creating another client.");
        var clientId = InsertId("INSERT INTO clients(name,phone,email,address,notes) VALUES(@name,@phone,@email,@address,@notes)", new() { ["name"] = name, ["phone"] = phone, ["email"] = email, ["address"] = address, ["notes"] = summary }, tx);
        Execute("UPDATE inquiries SET client_id=@client,version=version+1 WHERE id=@id AND version=@version", new() { ["client"] = clientId, ["id"] = inquiryId, ["version"] = expectedVersion }, tx);
        Audit("Inquiry converted to client", inquiryId + " -> " + clientId, tx);
        tx.Commit(); return clientId;
    }

    /// <summary>
    /// Password recovery by email is offered only on an installation that is set up and has a
    /// Google-verified Primary Owner.
    /// </summary>
    private GoogleOwner RecoveryOwner()
    {
        if (NeedsSetup || Scalar("SELECT value FROM settings WHERE key='google_primary_owner'") is not string json)
            throw new InvalidOperationException("Email recovery is available only for the Google-verified Primary Owner on the firm host. Staff should contact their administrator; legacy owners should contact their supplier.");
        return JsonSerializer.Deserialize<GoogleOwner>(json) ?? throw new InvalidDataException("Owner identity is invalid.");
    }

    /// <summary>
    /// Exactly one active Owner account must match the owner email; the stored hash returned is
    /// used as the expected value in the final update.
    /// </summary>
    private (long Id, string Password) RecoveryAccount(GoogleOwner owner)
    {
        // Email is the only authenticity proof for a forgotten password.  It is
        // valid only for the already-registered Primary Owner on this firm host.
        var account = Query("SELECT id,password FROM users WHERE lower(username)=lower(@email) AND role='Owner' AND active=1", new() { ["email"] = owner.Email });
        if (account.Count != 1) throw new InvalidOperationException("The Primary Owner account is unavailable. Contact your supplier.");
        return (Convert.ToInt64(account[0]["id"]), (string)account[0]["password"]!);
    }

    /// <summary>
    /// A new salt is drawn on every password change, so this fingerprint of the stored hash changes
    /// with each new password and ties a recovery request to the password it started from.
    /// </summary>
    private static string PasswordFingerprint(string hash) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(hash))).ToLowerInvariant();
    internal string PasswordRevision(long id) => PasswordFingerprint(Convert.ToString(Scalar("SELECT password FROM users WHERE id=@id", new() { ["id"] = id })) ?? "");

    /// <summary>
    /// Runs without a session. The registration must exist and use the built-in server address. A
    /// 32-byte base64url nonce and the password fingerprint go to the server, and the returned
    /// recovery record must be passed to CompleteOwnerPasswordRecoveryAsync.
    /// </summary>
    public async Task<OwnerPasswordRecovery> BeginOwnerPasswordRecoveryAsync(GoogleOnboardingClient client, CancellationToken cancellation = default)
    {
        var owner = RecoveryOwner();
        var account = RecoveryAccount(owner);
        var registration = ReadRegistration();
        if (registration.RegistrationId is null || registration.ServerAddress != "https://203.0.113.10:8443")
            throw new InvalidOperationException("The registered LegalDesk server is required for email recovery.");
        var nonce = GoogleOnboardingClient.Base64Url(RandomNumberGenerator.GetBytes(32));
        var fingerprint = PasswordFingerprint(account.Password);
        var result = await client.RequestAsync("onboarding/password-reset/start", new { registrationId = registration.RegistrationId, device = DeviceCode, credentialSecret = registration.Secret, nonce, passwordFingerprint = fingerprint }, cancellation);
        return new OwnerPasswordRecovery(result.GetProperty("recoveryId").GetString()!, nonce, fingerprint, result.GetProperty("expiresAt").GetDateTimeOffset(), owner.Email);
    }

    /// <summary>
    /// Local checks run before the network call: the request has not expired, the email is the
    /// same, the password is unchanged since the request began, the code has eight digits and the
    /// recovery id has not been used. The server's signed proof must echo the recovery id, nonce
    /// and fingerprint. The update only succeeds if the old hash is still stored; it marks the id
    /// used, clears the lockout and ends any session.
    /// </summary>
    public async Task CompleteOwnerPasswordRecoveryAsync(OwnerPasswordRecovery recovery, string code, string password, GoogleOnboardingClient client, CancellationToken cancellation = default)
    {
        PasswordRules.Validate(password);
        var owner = RecoveryOwner();
        var account = RecoveryAccount(owner);
        var registration = ReadRegistration();
        if (recovery.ExpiresAt <= DateTimeOffset.UtcNow || recovery.Email != owner.Email || recovery.PasswordFingerprint != PasswordFingerprint(account.Password))
            throw new InvalidOperationException("The reset request expired or the account changed. Request a new code.");
        if (!Regex.IsMatch(code, "^[0-9]{8}$")) throw new ArgumentException("Enter the eight-digit code from the reset email.");
        if (Scalar("SELECT value FROM settings WHERE key=@key", new() { ["key"] = "used_password_recovery:" + recovery.RecoveryId }) is not null)
            throw new InvalidOperationException("This reset request was already used.");
        var result = await client.RequestAsync("onboarding/password-reset/confirm", new { registrationId = registration.RegistrationId, device = DeviceCode, credentialSecret = registration.Secret, recoveryId = recovery.RecoveryId, nonce = recovery.Nonce, code }, cancellation);
        var proof = result.GetProperty("proof");
        var confirmedOwner = VerifyGoogleOwner(proof, registration.Secret, "legaldesk.password-reset", registration.RegistrationId);
        using var parsed = JsonDocument.Parse(Convert.FromBase64String(proof.GetProperty("payload").GetString()!));
        var payload = parsed.RootElement;
        if (confirmedOwner.Subject != owner.Subject || confirmedOwner.Email != owner.Email || payload.GetProperty("recoveryId").GetString() != recovery.RecoveryId ||
            payload.GetProperty("nonce").GetString() != recovery.Nonce || payload.GetProperty("passwordFingerprint").GetString() != recovery.PasswordFingerprint)
            throw new InvalidDataException("Password reset authorization does not match this account and request.");
        var hash = Hash(password);
        using var tx = db.BeginTransaction();
        using var update = Command("UPDATE users SET password=@hash WHERE id=@id AND password=@previous AND role='Owner' AND active=1", new() { ["hash"] = hash, ["id"] = account.Id, ["previous"] = account.Password }, tx);
        if (update.ExecuteNonQuery() != 1) throw new InvalidOperationException("The account changed during recovery. Request a new code.");
        UpsertSetting("used_password_recovery:" + recovery.RecoveryId, DateTimeOffset.UtcNow.ToString("O"), tx);
        Audit("Primary Owner password recovered", owner.Email, tx); tx.Commit();
        failures.Remove(owner.Email); session = null;
    }

    /// <summary>
    /// Builds a migrated SQLite store in the stage and reads the source in one serializable
    /// transaction, so every table is copied from one consistent view with its ids kept. The
    /// destination commits before the source transaction ends.
    /// </summary>
    private void CreatePortableSnapshot(string stage)
    {
        using var target = new DeskStore(stage);
        using var source = db.BeginTransaction(System.Data.IsolationLevel.Serializable);
        using var destination = target.db.BeginTransaction();
        foreach (var table in ServerSchema.Tables)
        {
            foreach (var row in Query("SELECT * FROM " + table, tx: source))
                target.InsertSnapshotRow(table, row, destination, includeId: true);
        }
        destination.Commit();
        source.Commit();
    }

    private void InsertSnapshotRow(string table, Dictionary<string, object?> row, DbTransaction tx, bool includeId)
    {
        var fields = row.Keys.Where(k => includeId || k != "id").ToArray();
        Execute($"INSERT INTO {DatabaseSql.Quote(provider, table)} ({string.Join(',', fields.Select(field => DatabaseSql.Quote(provider, field)))}) VALUES ({string.Join(',', fields.Select((_, i) => "@p" + i))})",
            fields.Select((field, index) => ("p" + index, row[field])).ToDictionary(p => p.Item1, p => p.Item2), tx);
    }

    /// <summary>
    /// Saves a full backup of the current data beside the data directory first. Staged documents
    /// are copied in, and a same-named existing file must match the backup's hash, or the restore
    /// stops before the database changes. In one serializable transaction every table except audit
    /// is emptied in reverse order and refilled in forward order. The backup's audit rows are added
    /// without their ids, so the current audit history stays.
    /// </summary>
    private void RestoreServerSnapshot(string stage)
    {
        var preRestore = root + ".before-restore-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N")[..8] + ".zip";
        Backup(preRestore);
        using var source = new DeskStore(stage);
        foreach (var document in source.Query("SELECT file,sha256 FROM documents"))
        {
            var file = (string)document["file"]!;
            var current = SafeDocumentPath(stage, file); var destination = SafeDocumentPath(root, file);
            if (File.Exists(destination))
            {
                if (Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(destination))) != (string)document["sha256"]!)
                    throw new InvalidDataException("A stored document filename conflicts with this backup. Current data was not replaced.");
            }
            else File.Copy(current, destination);
        }
        using var tx = db.BeginTransaction(System.Data.IsolationLevel.Serializable);
        foreach (var table in ServerSchema.Tables.Reverse().Where(t => t != "audit"))
            Execute("DELETE FROM " + DatabaseSql.Quote(provider, table), tx: tx);
        foreach (var table in ServerSchema.Tables)
        {
            var includeIdentity = table is not "settings" and not "audit";
            var identifier = DatabaseSql.Quote(provider, table);
            // SQL Server refuses explicit identity values unless IDENTITY_INSERT is on; it is
            // switched off again in the finally block, even when an insert fails.
            if (provider == DatabaseProvider.SqlServer && includeIdentity)
                Execute($"SET IDENTITY_INSERT {identifier} ON", tx: tx);
            try
            {
                foreach (var row in source.Query("SELECT * FROM " + table)) InsertSnapshotRow(table, row, tx, includeId: table != "audit");
            }
            finally
            {
                if (provider == DatabaseProvider.SqlServer && includeIdentity)
                    Execute($"SET IDENTITY_INSERT {identifier} OFF", tx: tx);
            }
            // Moves the PostgreSQL sequence to at least the highest restored id. Example: with a
            // maximum id of 50 and nextval returning 12, the sequence is set to 50 and the next
            // insert gets 51.
            if (provider == DatabaseProvider.PostgreSql && includeIdentity)
                Execute($"SELECT setval(pg_get_serial_sequence('{table}','id'),GREATEST(COALESCE((SELECT MAX(id) FROM {identifier}),1),nextval(pg_get_serial_sequence('{table}','id'))),true)", tx: tx);
        }
        Audit("Database restored", Path.GetFileName(preRestore), tx);
        tx.Commit();
    }

    private string RegistrationFile => Path.Combine(licenseDirectory, "registration.json");
    /// <summary>
    /// With no file, returns local-only credentials with a new random base64url secret that is not
    /// saved, so each call yields a different secret until WriteRegistration stores one.
    /// </summary>
    private RegistrationCredentials ReadRegistration()
    {
        if (!File.Exists(RegistrationFile))
            return new("", Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_'), null, "LOCAL_ONLY", null, null);
        return JsonSerializer.Deserialize<RegistrationCredentials>(File.ReadAllText(RegistrationFile)) ?? throw new InvalidDataException("Registration configuration is invalid.");
    }
    /// <summary>
    /// Writes to a ".tmp" file and moves it over the old one, so readers see either the old file or
    /// the new one.
    /// </summary>
    private void WriteRegistration(RegistrationCredentials registration)
    {
        File.WriteAllText(RegistrationFile + ".tmp", JsonSerializer.Serialize(registration));
        File.Move(RegistrationFile + ".tmp", RegistrationFile, true);
    }
    public RegistrationView Registration { get { Require(owner: true, licenseExempt: false); var value = ReadRegistration(); return new(value.ServerAddress, value.RegistrationId, value.Status, value.LicenseKey, value.LastVerified); } }
    public void ConfigureRegistrationServer(string address)
    {
        Require(owner: true, licenseExempt: false);
        if (!Uri.TryCreate(address.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0 || uri.AbsolutePath != "/" && uri.AbsolutePath.TrimEnd('/') != "/legaldesk")
            throw new ArgumentException("Enter the registration server's HTTPS address, for example https://registration.example.com. A disk folder is not a server address.");
        var normalized = uri.GetLeftPart(UriPartial.Authority);
        var existing = ReadRegistration();
        WriteRegistration(existing.ServerAddress == normalized ? existing : new(normalized, Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_'), null, "LOCAL_ONLY", null, null));
    }
    /// <summary>
    /// Sends to &lt;server&gt;/legaldesk/api/&lt;path&gt; with the stored secret as a bearer token
    /// and a 20-second timeout, without following redirects unless a test handler is supplied.
    /// Network failures and timeouts become IOExceptions, while cancellation by the caller passes
    /// through. A 402 on a ".../license" path writes the server-disabled marker. The data element
    /// is cloned because its JsonDocument is disposed here.
    /// </summary>
    private async Task<JsonElement> RegistrationRequest(string method, string path, object? body = null, CancellationToken cancellation = default)
    {
        var registration = ReadRegistration();
        if (registration.ServerAddress.Length == 0) throw new InvalidOperationException("Configure the registration server's HTTPS address first.");
        var server = registration.ServerAddress;
        using var handler = registrationHandlerFactory?.Invoke() ?? new HttpClientHandler { AllowAutoRedirect = false };
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
        using var request = new HttpRequestMessage(new HttpMethod(method), server + "/legaldesk/api/" + path);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", registration.Secret);
        if (body is not null) request.Content = JsonContent.Create(body, options: WebJson);
        HttpResponseMessage response;
        try { response = await client.SendAsync(request, cancellation).ConfigureAwait(false); }
        catch (HttpRequestException)
        { throw new IOException("Registration server could not be reached securely. Your local details and cached license are preserved. Check the server address and internet connection."); }
        catch (TaskCanceledException) when (!cancellation.IsCancellationRequested)
        { throw new IOException("Registration server timed out. Your local details and cached license are preserved."); }
        using (response)
        {
            if (response.Content.Headers.ContentLength > 256000) throw new InvalidDataException("Registration response is too large.");
            using var text = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false), cancellationToken: cancellation).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                if (response.StatusCode == HttpStatusCode.PaymentRequired && path.EndsWith("/license", StringComparison.Ordinal))
                    File.WriteAllText(Path.Combine(licenseDirectory, "server-disabled.txt"), "No active entitlement reported by authenticated server verification.");
                throw new InvalidOperationException(text.RootElement.TryGetProperty("error", out var error) ? error.GetString() : "Registration server rejected the request.");
            }
            return text.RootElement.GetProperty("data").Clone();
        }
    }
    public async Task SubmitRegistrationAsync(bool consent, CancellationToken cancellation = default)
    {
        Require(owner: true, licenseExempt: false);
        if (!consent) throw new ArgumentException("Confirm that the firm registration details may be sent to your registration server.");
        var profile = Profile?.Validated() ?? throw new InvalidOperationException("Complete the firm's registration profile first.");
        var registration = ReadRegistration();
        if (registration.ServerAddress.Length == 0) throw new InvalidOperationException("Configure the registration server first.");
        // Saving first means the secret sent to the server is the one kept on disk, even when
        // ReadRegistration has just generated it.
        WriteRegistration(registration);
        var data = await RegistrationRequest("POST", "registrations", new { device = DeviceCode, credentialSecret = registration.Secret, profile, consent = true }, cancellation);
        WriteRegistration(registration with { RegistrationId = data.GetProperty("id").GetString(), Status = data.GetProperty("status").GetString() ?? "PENDING" });
    }
    /// <summary>
    /// The payment token goes into the URL fragment, which browsers do not send to the server in
    /// the page request.
    /// </summary>
    public async Task<Uri> BeginYearlyPaymentAsync(CancellationToken cancellation = default)
    {
        Require(owner: true, licenseExempt: false);
        var registration = ReadRegistration();
        if (registration.RegistrationId is null) throw new InvalidOperationException("Submit the firm registration before starting payment.");
        var data = await RegistrationRequest("POST", "registrations/" + Uri.EscapeDataString(registration.RegistrationId) + "/payment-session", new { }, cancellation);
        return new(registration.ServerAddress + "/legaldesk/subscribe#paymentToken=" + Uri.EscapeDataString(data.GetProperty("paymentToken").GetString()!));
    }
    /// <summary>
    /// Imports the current licence and then any pending ones through ImportLicenseText. A licence
    /// that is neither writable nor future-dated throws, which stops the refresh before the status
    /// is marked VERIFIED.
    /// </summary>
    public async Task RefreshServerLicenseAsync(CancellationToken cancellation = default)
    {
        Require(owner: true, licenseExempt: false);
        var registration = ReadRegistration();
        if (registration.RegistrationId is null) throw new InvalidOperationException("Submit the firm registration first.");
        var data = await RegistrationRequest("GET", "registrations/" + Uri.EscapeDataString(registration.RegistrationId) + "/license", cancellation: cancellation);
        ImportLicenseText(data.GetProperty("license").GetRawText());
        // Also cache any pending licenses the server returns.
        if (data.TryGetProperty("pendingLicenses", out var pending))
            foreach (var item in pending.EnumerateArray()) ImportLicenseText(item.GetProperty("license").GetRawText());
        WriteRegistration(registration with { Status = "VERIFIED", LicenseKey = data.GetProperty("activationKey").GetString(), LastVerified = DateTimeOffset.UtcNow.ToString("O") });
    }

    /// <summary>
    /// Each module is included only when the caller can view it, over a window from today to 30
    /// days ahead, with each query capped at 20 rows. Undone tasks due on or before the window's
    /// end include overdue ones. Example: a task due two days ago is labelled "Overdue task". The
    /// second task query lists the 20 newest assigned undone tasks and can repeat tasks already
    /// listed.
    /// </summary>
    public List<DeskReminder> Reminders()
    {
        Require(licenseExempt: false);
        var access = ReadModuleAccess(session!.Id, session.Role);
        var today = todayProvider().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var until = todayProvider().AddDays(30).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var reminders = new List<DeskReminder>();
        bool Visible(string module) => access.GetValueOrDefault(module) >= ModuleAccess.View;
        if (Visible("hearings"))
            foreach (var row in Rows("id,date,time,purpose", "hearings", "date>=@today AND date<=@until", "date,time,id", new() { ["today"] = today, ["until"] = until }))
                reminders.Add(new("hearings", Convert.ToInt64(row["id"]), "Hearing", Convert.ToString(row["purpose"]) ?? "", Convert.ToString(row["time"]) ?? "", Convert.ToString(row["date"]) ?? ""));
        if (Visible("tasks"))
        {
            foreach (var row in Rows("id,title,due_date,assigned_to", "tasks", "status<>@done AND due_date<=@until", "due_date,id", new() { ["done"] = "Done", ["until"] = until }))
                reminders.Add(new("tasks", Convert.ToInt64(row["id"]), string.CompareOrdinal(Convert.ToString(row["due_date"])!, today) < 0 ? "Overdue task" : "Task due", Convert.ToString(row["title"]) ?? "", Convert.ToString(row["assigned_to"]) ?? "", Convert.ToString(row["due_date"]) ?? ""));
            foreach (var row in Rows("id,title,due_date,assigned_to", "tasks", "status<>@done AND assigned_to<>@empty", "id DESC", new() { ["done"] = "Done", ["empty"] = "" }))
                reminders.Add(new("tasks", Convert.ToInt64(row["id"]), "Recent assignment", Convert.ToString(row["title"]) ?? "", Convert.ToString(row["assigned_to"]) ?? "", Convert.ToString(row["due_date"]) ?? ""));
        }
        if (Visible("consultations"))
            foreach (var row in Rows("id,date,time,purpose,assigned_to", "consultations", "status=@scheduled AND date>=@today AND date<=@until", "date,time,id", new() { ["scheduled"] = "Scheduled", ["today"] = today, ["until"] = until }))
                reminders.Add(new("consultations", Convert.ToInt64(row["id"]), "Consultation", Convert.ToString(row["purpose"]) ?? "", $"{row["time"]} {row["assigned_to"]}".Trim(), Convert.ToString(row["date"]) ?? ""));
        return reminders;
    }
    /// <summary>
    /// SQL Server limits rows with TOP (20) before the columns; the other providers use LIMIT 20 at
    /// the end.
    /// </summary>
    private List<Dictionary<string, object?>> Rows(string columns, string table, string condition, string order, Dictionary<string, object?> values)
    {
        var top = provider == DatabaseProvider.SqlServer ? "TOP (20) " : "";
        var limit = provider == DatabaseProvider.SqlServer ? "" : " LIMIT 20";
        return Query($"SELECT {top}{columns} FROM {table} WHERE {condition} ORDER BY {order}{limit}", values);
    }

    private string TrialFile => Path.Combine(licenseDirectory, "trial.json");
    /// <summary>
    /// Prefers a writable period, then one starting later, then the last listed. A file over 64,000
    /// bytes, or one that cannot be read or validated, gives null.
    /// </summary>
    private LicenseInfo? ReadTrialLicense()
    {
        try
        {
            if (!File.Exists(TrialFile) || new FileInfo(TrialFile).Length > 64000) return null;
            // A malformed or tampered trial file is ignored instead of
            // aborting startup.
            var periods = ReadTrialPeriods(File.ReadAllText(TrialFile));
            return periods.FirstOrDefault(license => license.CanWrite) ??
                   periods.FirstOrDefault(license => license.Starts is { } start && start > todayProvider()) ??
                   periods.LastOrDefault();
        }
        catch (Exception ex) when (ex is IOException or JsonException or FormatException or ArgumentException or System.Security.Cryptography.CryptographicException or InvalidDataException)
        { return null; }
    }
    /// <summary>
    /// The trial file must be a JSON array of one or two signed envelopes, each validated as a
    /// 30-day trial.
    /// </summary>
    private LicenseInfo[] ReadTrialPeriods(string text)
    {
        using var document = JsonDocument.Parse(text);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Array || root.GetArrayLength() is < 1 or > 2) throw new InvalidDataException("Invalid trial response.");
        return root.EnumerateArray().Select(period => ValidateLicense(period.GetRawText(), trial: true)).ToArray();
    }
    /// <summary>
    /// Owner only and limited to one refresh at a time. It asks for the trial, or for an extension,
    /// and checks the response within the same 64,000-character limit. The cached file is replaced
    /// through a ".tmp" move, and the result gives the extension status and its optional start
    /// date.
    /// </summary>
    public async Task<TrialStatus> RefreshTrialAsync(bool requestExtension = false, CancellationToken cancellation = default)
    {
        Require(owner: true, licenseExempt: false);
        await trialRefresh.WaitAsync(cancellation);
        try
        {
            var registration = ReadRegistration();
            if (registration.RegistrationId is null) throw new InvalidOperationException("Complete Google Owner verification and firm registration first.");
            var endpoint = "registrations/" + Uri.EscapeDataString(registration.RegistrationId) + "/trial" + (requestExtension ? "/extension" : "");
            var data = await RegistrationRequest("POST", endpoint, new { }, cancellation);
            var text = data.GetProperty("licenses").GetRawText();
            if (text.Length > 64000) throw new InvalidDataException("Trial response is too large.");
            // Validate the response before replacing the cached trial.
            ReadTrialPeriods(text);
            File.WriteAllText(TrialFile + ".tmp", text);
            File.Move(TrialFile + ".tmp", TrialFile, true);
            return new(data.GetProperty("extension").GetString() ?? "", JsonSerializer.Deserialize<DateOnly?>(data.GetProperty("extensionStartsOn")));
        }
        finally { trialRefresh.Release(); }
    }
    /// <summary>
    /// Web defaults give camelCase property names in the JSON bodies sent to the registration
    /// server.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Holds the SHA-256 of the background-backup token and the Primary Owner identity at the time
    /// of the grant; WithScheduledBackupAsync compares both before running.
    /// </summary>
    private sealed record BackupGrant(string Hash, string Subject, string Email);
}
