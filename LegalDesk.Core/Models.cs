/*
 * Declares the records used for licences, registration, access and reminders, and ServerSchema,
 * which prepares a shared SQL Server, MySQL or PostgreSQL database for LegalDesk. Initialize first
 * takes a per-database host lock, then asks Inspect for the stored schema version. Version 6 is
 * left alone, versions 2 to 5 are raised one step at a time by adding text columns to cases, and
 * an empty database is built from Catalog.Modules only when allowed. The static constructor fills
 * Tables, which lists the tables Initialize creates and Inspect requires.
 */
using System.Text.Json.Serialization;

namespace LegalDesk.Core;

internal sealed record RegistrationCredentials(
    string ServerAddress, string Secret,
    string? RegistrationId = null, string Status = "LOCAL_ONLY", string? LicenseKey = null, string? LastVerified = null);
public sealed record LicenseInfo(bool CanWrite, string Message, DateOnly? Expires, string? Firm, DateOnly? Starts);
public sealed record RegistrationView(string ServerAddress, string? RegistrationId, string Status, string? LicenseKey, string? LastVerified);
public sealed record UserAccess(bool Local, bool Lan, bool Vpn);
public sealed record OwnerPasswordRecovery(string RecoveryId, string Nonce, string PasswordFingerprint, DateTimeOffset ExpiresAt, string Email);
/// <summary>
/// A licence file: base64 of the payload JSON and base64 of its 64-byte P-256 signature, the same
/// envelope VerifyGoogleOwner reads.
/// </summary>
internal sealed record LicenseEnvelope(
    [property: JsonPropertyName("payload")] string Payload,
    [property: JsonPropertyName("signature")] string Signature);
/// <summary>
/// Dates are yyyy-MM-dd. Kind is null for a yearly licence, "trial" or "trial-extension" otherwise.
/// </summary>
internal sealed record LicensePayload(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("firm")] string Firm,
    [property: JsonPropertyName("device")] string Device,
    [property: JsonPropertyName("starts")] string Starts,
    [property: JsonPropertyName("expires")] string Expires,
    [property: JsonPropertyName("kind")] string? Kind);
public sealed record DeskReminder(string Module, long RecordId, string Kind, string Title, string Detail, string Date);
public sealed record TrialStatus(string Extension, DateOnly? ExtensionStartsOn);
/// <summary>
/// The numbers are set explicitly, so each provider keeps its value if members are reordered.
/// </summary>
public enum DatabaseProvider { SQLite = 0, SqlServer = 1, MySql = 2, PostgreSql = 3 }
internal static class ServerSchema
{
    /// <summary>
    /// Filled by the static constructor: users, settings, each module key in catalog order,
    /// documents and audit.
    /// </summary>
    internal static readonly string[] Tables;
    /// <summary>
    /// Returns 0 for a database with no user tables, otherwise the stored version from 2 to 6;
    /// anything else throws rather than being touched.
    /// </summary>
    internal static int Inspect(System.Data.Common.DbConnection db, DatabaseProvider provider)
    {
        // SQL Server and MySQL have their own queries; every other provider uses the PostgreSQL
        // catalog query.
        var sql = provider == DatabaseProvider.SqlServer ? "SELECT name FROM sys.tables WHERE is_ms_shipped=0"
            : provider == DatabaseProvider.MySql ? "SELECT table_name FROM information_schema.tables WHERE table_schema=DATABASE() AND table_type='BASE TABLE'"
            : "SELECT tablename FROM pg_catalog.pg_tables WHERE schemaname NOT IN ('pg_catalog','information_schema')";
        using var cmd = db.CreateCommand(); cmd.CommandText = sql; var tables = new List<string>();
        using (var r = cmd.ExecuteReader()) while (r.Read()) tables.Add(r.GetString(0));
        if (tables.Count == 0) return 0;
        // Names are compared ordinally, so a table whose name differs only in case does not count
        // as the marker table.
        if (!tables.Contains("legaldesk_schema", StringComparer.Ordinal)) throw new InvalidDataException("Choose a dedicated empty database or an existing LegalDesk database. Unrelated tables will not be changed.");
        var schemaVersion = Convert.ToInt32(Scalar(db, "SELECT version FROM legaldesk_schema WHERE id=1"));
        // legaldesk_schema is not in Tables; its presence is checked on the line above.
        if ((schemaVersion is < 2 or > 6) || Tables.Any(t => !tables.Contains(t, StringComparer.Ordinal))) throw new InvalidDataException("The LegalDesk server schema is incomplete or incompatible. Ask the database administrator to inspect it; no tables were removed.");
        return schemaVersion;
    }
    private static object? Scalar(System.Data.Common.DbConnection db, string sql) { using var cmd = db.CreateCommand(); cmd.CommandText = sql; return cmd.ExecuteScalar(); }
    internal static void Initialize(System.Data.Common.DbConnection db, DatabaseProvider provider, bool allowInitialize)
    {
        // Taken before any inspection or change, so a second host is refused before it can read a
        // half-migrated schema.
        AcquireHostLock(db, provider);
        // Tables are created and queried with no schema prefix, so on SQL Server they land in and
        // are read from the account's default schema; requiring dbo fixes that place.
        if (provider == DatabaseProvider.SqlServer && !string.Equals(Convert.ToString(Scalar(db, "SELECT SCHEMA_NAME()")), "dbo", StringComparison.Ordinal)) throw new InvalidDataException("SQL Server database accounts must use dbo as their default schema.");
        var version = Inspect(db, provider);
        if (version == 6) return;
        // Each step falls into the next, so a version 2 database passes through 3, 4 and 5 to 6 in
        // one call, with each step committing its own version.
        if (version == 2) { AddCaseColumns(db, provider, 3, "general_note"); version = 3; }
        if (version == 3) { AddCaseColumns(db, provider, 4, "police_station", "liu", "legal_sections"); version = 4; }
        if (version == 4) { AddCaseColumns(db, provider, 5, "case_category"); version = 5; }
        if (version == 5) { AddCaseColumns(db, provider, 6, Catalog.CaseIntakeColumns); return; }
        // Inspect returns only 0 or 2 to 6, so only an empty database reaches this point.
        if (!allowInitialize) throw new InvalidOperationException("This database is empty. Select 'Initialize empty database' in setup to create LegalDesk tables.");
        // Metadata views such as sys.tables show only objects the account may see, so a non-owner
        // could see an empty database that is not empty.
        if (provider == DatabaseProvider.SqlServer && Convert.ToInt32(Scalar(db, "SELECT IS_MEMBER('db_owner')")) != 1) throw new InvalidOperationException("Initialize an empty SQL Server database using its database-owner account so all existing objects can be checked.");
        // MySQL commits implicitly after each DDL statement, so it runs without a transaction. If
        // creation stops partway there, the version row stays 0, which Inspect then rejects.
        using var transaction = provider == DatabaseProvider.MySql ? null : db.BeginTransaction();
        void Exec(string sql) { using var cmd = db.CreateCommand(); cmd.Transaction = transaction; cmd.CommandText = sql; cmd.ExecuteNonQuery(); }
        var id = provider == DatabaseProvider.SqlServer ? "bigint IDENTITY(1,1) PRIMARY KEY" : provider == DatabaseProvider.MySql ? "bigint AUTO_INCREMENT PRIMARY KEY" : "bigint GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY";
        string N(string name) => DatabaseSql.Quote(provider, name);
        string T(int length) => provider == DatabaseProvider.SqlServer ? $"nvarchar({length})" : $"varchar({length})";
        string Text = provider == DatabaseProvider.SqlServer ? "nvarchar(max)" : provider == DatabaseProvider.MySql ? "longtext" : "text";
        // Usernames and case or invoice numbers get this type: case-insensitive but
        // accent-sensitive on SQL Server and MySQL. PostgreSQL gets no collation, so its unique
        // indexes use lower() instead.
        string email = T(200) + (provider == DatabaseProvider.SqlServer ? " COLLATE Latin1_General_100_CI_AS" : provider == DatabaseProvider.MySql ? " COLLATE utf8mb4_0900_as_ci" : "");
        // InnoDB is needed for the foreign keys. The case-sensitive default collation means only
        // columns given the email type compare without case.
        void Create(string table, IEnumerable<string> columns) => Exec($"CREATE TABLE {N(table)} ({string.Join(',', columns)})" + (provider == DatabaseProvider.MySql ? " ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_0900_as_cs" : ""));
        // Created first with version 0, so the marker exists before any other table.
        Exec("CREATE TABLE legaldesk_schema(id integer PRIMARY KEY,version integer NOT NULL)");
        Exec("INSERT INTO legaldesk_schema(id,version) VALUES(1,0)");
        // role accepts only Owner, Staff or Viewer; active is a 0/1 flag defaulting to 1.
        Create("users", new[] { N("id") + " " + id, N("username") + " " + email + " NOT NULL", N("password") + " " + T(500) + " NOT NULL", $"{N("role")} {T(20)} NOT NULL CHECK ({N("role")} IN ('Owner','Staff','Viewer'))", N("active") + " bigint NOT NULL DEFAULT 1 CHECK (" + N("active") + " IN (0,1))" });
        Exec($"CREATE UNIQUE INDEX users_username ON {N("users")} ({(provider == DatabaseProvider.PostgreSql ? "lower(" + N("username") + ")" : N("username"))})");
        Create("settings", new[] { N("key") + " " + T(200) + " PRIMARY KEY", N("value") + " " + Text + " NOT NULL" });
        foreach (var module in Catalog.Modules)
        {
            // Foreign keys are gathered separately and appended after all columns. A referenced
            // table must already exist, so Catalog.Modules has to list referenced modules first.
            var columns = new List<string> { N("id") + " " + id }; var keys = new List<string>();
            foreach (var field in module.Fields)
            {
                // Fields default to unbounded NOT NULL text. The branches below narrow this: date
                // fields are 10 characters and time fields are 5.
                string name = N(field.Key), sqlType = Text, def = " NOT NULL";
                // Only reference fields may be NULL, and only when not required.
                if (field.Kind == "reference") { sqlType = "bigint"; def = field.Required ? " NOT NULL" : " NULL"; keys.Add($"FOREIGN KEY ({name}) REFERENCES {N(field.Reference!)}({N("id")})"); }
                else if (field.Kind == "money") { sqlType = "bigint"; def += " CHECK (" + name + ">0)"; }
                else { if (field.Key == "number") sqlType = email; else if (field.Kind == "date") sqlType = T(10); else if (field.Key == "time") sqlType = T(5); else if (field.Kind == "choice" || field.Key == "status") sqlType = T(64); if (field.Kind == "choice" && field.Options is not null) def += $" CHECK ({name} IN ({string.Join(',', field.Options.Select(o => "'" + o.Replace("'", "''") + "'"))}))"; }
                columns.Add(name + " " + sqlType + def);
            }
            // inquiries gets an optional client_id link to clients on top of its catalog fields.
            if (module.Key == "inquiries") { columns.Add(N("client_id") + " bigint NULL"); keys.Add($"FOREIGN KEY ({N("client_id")}) REFERENCES {N("clients")}({N("id")})"); }
            // Every module row carries a version counter starting at 1.
            columns.Add(N("version") + " bigint NOT NULL DEFAULT 1"); columns.AddRange(keys); Create(module.Key, columns);
            // Only cases and invoices get a unique number; on PostgreSQL it is unique ignoring
            // case through lower().
            if (module.Key is "cases" or "invoices") Exec($"CREATE UNIQUE INDEX {module.Key}_number ON {N(module.Key)} ({(provider == DatabaseProvider.PostgreSql ? "lower(" + N("number") + ")" : N("number"))})");
        }
        // Each stored file name is unique, and every document must belong to an existing case.
        Create("documents", new[] { N("id") + " " + id, N("case_id") + " bigint NOT NULL", N("name") + " " + Text + " NOT NULL", N("file") + " " + T(100) + " NOT NULL UNIQUE", N("sha256") + " " + T(64) + " NOT NULL", N("created") + " " + T(40) + " NOT NULL", $"FOREIGN KEY ({N("case_id")}) REFERENCES {N("cases")}({N("id")})" });
        Create("audit", new[] { N("id") + " " + id, N("at") + " " + T(40) + " NOT NULL", N("actor") + " " + Text + " NOT NULL", N("action") + " " + Text + " NOT NULL", N("record") + " " + Text + " NOT NULL" });
        // Index names join the table and its fields, so ("tasks", due_date, status) becomes
        // tasks_due_date_status. consultations appears twice and gets two separate indexes.
        foreach (var (table, fields) in new[] { ("hearings", new[]{"date"}), ("tasks", new[]{"due_date","status"}), ("cases", new[]{"client_id"}), ("payments", new[]{"invoice_id"}), ("consultations", new[]{"date"}), ("consultations", new[]{"inquiry_id"}), ("inquiries", new[]{"status"}) })
            Exec($"CREATE INDEX {table}_{string.Join('_', fields)} ON {N(table)} ({string.Join(',', fields.Select(N))})");
        // Triggers reject every update or delete on audit, so rows can only be added. MySQL needs
        // two triggers because each MySQL trigger covers one event.
        if (provider == DatabaseProvider.SqlServer) Exec("CREATE TRIGGER audit_immutable ON audit INSTEAD OF UPDATE, DELETE AS BEGIN THROW 50001, 'Audit is append only', 1; END");
        else if (provider == DatabaseProvider.PostgreSql) { Exec("CREATE FUNCTION legaldesk_audit_immutable() RETURNS trigger LANGUAGE plpgsql AS $$ BEGIN RAISE EXCEPTION 'Audit is append only'; END $$"); Exec("CREATE TRIGGER audit_immutable BEFORE UPDATE OR DELETE ON audit FOR EACH ROW EXECUTE FUNCTION legaldesk_audit_immutable()"); }
        else { Exec("CREATE TRIGGER audit_no_update BEFORE UPDATE ON audit FOR EACH ROW SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT='Audit is append only'"); Exec("CREATE TRIGGER audit_no_delete BEFORE DELETE ON audit FOR EACH ROW SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT='Audit is append only'"); }
        // The version is raised only after every object exists, and the transaction commits last,
        // so other providers never store 6 for a partial build.
        Exec("UPDATE legaldesk_schema SET version=6 WHERE id=1"); transaction?.Commit();
    }
    /// <summary>
    /// Adds the given text columns to cases and records the new version in the same transaction,
    /// except on MySQL.
    /// </summary>
    private static void AddCaseColumns(System.Data.Common.DbConnection db, DatabaseProvider provider, int version, params string[] columns)
    {
        // The command is reused for every ALTER and for the final UPDATE, so all of them share the
        // one transaction.
        using var transaction = provider == DatabaseProvider.MySql ? null : db.BeginTransaction(); using var cmd = db.CreateCommand(); cmd.Transaction = transaction;
        // On MySQL, where each ALTER commits at once, columns already present are skipped so a
        // rerun after a partial step can finish. NOT NULL with an empty default fills existing
        // rows with ''.
        foreach (var col in columns) if (!(provider == DatabaseProvider.MySql && Convert.ToInt32(Scalar(db, "SELECT COUNT(*) FROM information_schema.columns WHERE table_schema=DATABASE() AND table_name='cases' AND column_name='" + col + "'")) > 0)) { cmd.CommandText = provider == DatabaseProvider.SqlServer ? "ALTER TABLE cases ADD " + col + " nvarchar(max) NOT NULL DEFAULT N''" : provider == DatabaseProvider.MySql ? "ALTER TABLE cases ADD COLUMN " + col + " longtext NOT NULL DEFAULT ('')" : "ALTER TABLE cases ADD COLUMN " + col + " text NOT NULL DEFAULT ''"; cmd.ExecuteNonQuery(); }
        cmd.CommandText = $"UPDATE legaldesk_schema SET version={version} WHERE id=1"; cmd.ExecuteNonQuery(); transaction?.Commit();
    }
    private static void AcquireHostLock(System.Data.Common.DbConnection db, DatabaseProvider provider)
    {
        // Each lock is held for the session with a zero wait, so a second host fails at once
        // instead of queueing. The lock lasts only while this connection stays open.
        var sql = provider == DatabaseProvider.SqlServer ? "DECLARE @result int; EXEC @result=sp_getapplock @Resource='GalraNoLegalDesk.Host',@LockMode='Exclusive',@LockOwner='Session',@LockTimeout=0; SELECT @result;" : provider == DatabaseProvider.MySql ? "SELECT GET_LOCK(CONCAT('LegalDesk:',DATABASE()),0)" : "SELECT pg_try_advisory_lock(1818518571,hashtext(current_database()))";
        // sp_getapplock returns 0 or more when granted, GET_LOCK returns 1 or NULL on error, and
        // pg_try_advisory_lock returns a boolean; the check below reads each accordingly.
        var result = Scalar(db, sql);
        if ((provider == DatabaseProvider.PostgreSql && !Convert.ToBoolean(result)) || (provider == DatabaseProvider.MySql && (result is null or DBNull || Convert.ToInt32(result) != 1)) || (provider != DatabaseProvider.PostgreSql && provider != DatabaseProvider.MySql && Convert.ToInt32(result) < 0)) throw new InvalidOperationException("This database already has a LegalDesk host. Connect as a staff computer using its pairing file.");
    }
    /// <summary>
    /// Built once from Catalog.Modules, so any module added to the catalog is also required by
    /// Inspect.
    /// </summary>
    static ServerSchema() { var tables = new List<string>{"users","settings"}; tables.AddRange(Catalog.Modules.Select(m=>m.Key)); tables.Add("documents"); tables.Add("audit"); Tables=tables.ToArray(); }
}
