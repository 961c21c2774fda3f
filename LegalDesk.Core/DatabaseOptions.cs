/*
 * Holds the settings for one database connection, on SQLite or on a server engine, and turns them
 * into a ready but unopened ADO.NET connection. Validate checks the fields and throws
 * ArgumentException with a message for the user. CreateConnection calls Validate first, then
 * checks that the server resolves only to loopback or private addresses, then builds the
 * connection string for the engine. TestConnection opens such a connection and reports what kind
 * of schema it finds. StorageKey gives a short, stable name for the target that does not depend on
 * the credentials.
 */
using Npgsql;
using Microsoft.Data.Sqlite;
using System.Data.Common;
using System.Net;
using System.Text;
using System.Security.Cryptography;

namespace LegalDesk.Core;

public sealed record DatabaseOptions(
    DatabaseProvider Provider = DatabaseProvider.SQLite, string Server = "localhost",
    int Port = 0, string Database = "LegalDesk", string Username = "", string Password = "",
    bool WindowsAuthentication = false, bool AllowUnverifiedLocalConnection = false,
    string CertificateAuthorityFile = "", bool InitializeEmptyDatabase = false)
{
    /// <summary>
    /// Shows only the engine and database name, so the server, user name and password never appear
    /// in the text.
    /// </summary>
    public override string ToString() => $"{Provider} / {Database}";
    /// <summary>
    /// Hashes "provider|server|port|database" with SHA-256 and keeps the first 24 hex characters
    /// (12 bytes). The server is trimmed and lower-cased but the database name is not. For example,
    /// " LocalHost" and "localhost" give the same key. Port 0 and 5432 give different keys, even
    /// though PostgreSQL connects to 5432 for both.
    /// </summary>
    public string StorageKey => $"{Provider}-{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{Provider}|{Server.Trim().ToLowerInvariant()}|{Port}|{Database}"))).Substring(0, 24)}";

    public DatabaseOptions Validate() {
        if (!Enum.IsDefined(Provider)) throw new ArgumentException("Select a supported database engine.");
        // SQLite needs only a valid engine, so none of the server, name or credential checks apply
        // to it.
        if (Provider == DatabaseProvider.SQLite) return this;
        // Allows a letter followed by up to 62 letters, digits or underscores, so 1 to 63
        // characters in all. \A and \z anchor the whole string, where $ would also accept a
        // trailing newline.
        if (!System.Text.RegularExpressions.Regex.IsMatch(Database, @"\A[A-Za-z][A-Za-z0-9_]{0,62}\z"))
            throw new ArgumentException("Use an existing database name of up to 63 letters, digits or underscores, starting with a letter.");
        // Engine system catalogs are refused whatever their case, for example "Master" or
        // "TEMPDB".
        if (new[]{"master","model","msdb","tempdb","postgres","template0","template1","mysql","information_schema","performance_schema","sys"}
            .Contains(Database, StringComparer.OrdinalIgnoreCase))
            throw new ArgumentException("Choose a dedicated firm database; system databases cannot be used.");
        // Port 0 means the engine's default, which CreateConnection fills in. A backslash passes
        // this check; the next line limits it to SQL Server named instances.
        if (Port < 0 || Port > 65535 || string.IsNullOrWhiteSpace(Server) || Server.Length > 255
            || Server.Any(c => char.IsWhiteSpace(c) || ";,/".Contains(c))) throw new ArgumentException("Enter a server hostname or private IP, and a valid port. SQL Server named instances use host\\instance.");
        if (Provider != DatabaseProvider.SqlServer && Server.Contains('\\')) throw new ArgumentException("Named instances are supported only for Microsoft SQL Server.");
        if (Username.Length > 200 || Password.Length > 1024) throw new ArgumentException("Database credentials are too long.");
        // The account name may be blank only for SQL Server with Windows authentication. This
        // check runs before the next one, so Windows authentication with another engine and a
        // blank name reports the missing account first.
        if (!(WindowsAuthentication && Provider == DatabaseProvider.SqlServer) && string.IsNullOrWhiteSpace(Username))
            throw new ArgumentException("Enter the database account name.");
        if (WindowsAuthentication && Provider != DatabaseProvider.SqlServer) throw new ArgumentException("Windows authentication is supported here only for SQL Server.");
        return this;
    }

    /// <summary>
    /// The directory is used only for the SQLite file. TestConnection passes "" because it never
    /// reaches that branch.
    /// </summary>
    internal DbConnection CreateConnection(string directory) {
        Validate();
        if (Provider == DatabaseProvider.SQLite) return new SqliteConnection(new SqliteConnectionStringBuilder {
            DataSource = Path.Combine(directory, "legaldesk.sqlite"), ForeignKeys = true, Pooling = false }.ToString());
        // Drops the "\instance" part so only the host is resolved. "." and "(local)" are mapped to
        // localhost before the DNS lookup.
        var host = Server.Split('\\')[0];
        if (host is "." or "(local)") host = "localhost";
        // A host name that does not resolve makes Dns.GetHostAddresses throw. If any resolved
        // address is neither loopback nor private IPv4, the server is refused. That includes any
        // non-loopback IPv6 address, because IsPrivate accepts only 4-byte addresses.
        var addresses = IPAddress.TryParse(host, out var literal) ? new[] { literal } : Dns.GetHostAddresses(host);
        if (addresses.Length == 0 || addresses.Any(a => !IPAddress.IsLoopback(a) && !WorkspaceAccessPolicy.IsPrivate(a)))
            throw new ArgumentException("Use a database server on this computer or the firm's private network. Public database servers are not enabled.");
        // Unverified TLS is allowed only when every resolved address is loopback. A host with one
        // loopback and one LAN address is treated as remote.
        var allLocal = addresses.All(IPAddress.IsLoopback);
        if (AllowUnverifiedLocalConnection && !allLocal) throw new ArgumentException("Unverified database connections are allowed only on this computer. Remote servers require verified TLS.");
        if (Provider == DatabaseProvider.SqlServer) {
            // Encryption is always mandatory. The certificate is trusted without checks only on
            // the allowed local path, and the port is appended as ",port".
            var sqlServer = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder {
                DataSource = Server + (Port > 0 ? "," + Port : ""), InitialCatalog = Database, IntegratedSecurity = WindowsAuthentication, TrustServerCertificate = AllowUnverifiedLocalConnection, ConnectTimeout = 10, Pooling = false, ApplicationName = "GalraNo LegalDesk",
                Encrypt = Microsoft.Data.SqlClient.SqlConnectionEncryptOption.Mandatory };
            if (!WindowsAuthentication) { sqlServer.UserID = Username; sqlServer.Password = Password; }
            return new Microsoft.Data.SqlClient.SqlConnection(sqlServer.ConnectionString);
        }
        if (Provider == DatabaseProvider.MySql) {
            // The uint cast cannot go wrong because Validate keeps Port between 0 and 65535. 3306
            // is used when Port is 0.
            var mySql = new MySqlConnector.MySqlConnectionStringBuilder {
                Server = Server, Port = (uint)(Port == 0 ? 3306 : Port), Database = Database, UserID = Username, Password = Password,
                Pooling = false, ConnectionTimeout = 10, SslMode = AllowUnverifiedLocalConnection ? MySqlConnector.MySqlSslMode.None : MySqlConnector.MySqlSslMode.VerifyFull, AllowLoadLocalInfile = false };
            // An empty file name leaves the library's default certificate trust in place.
            if (CertificateAuthorityFile.Length > 0) mySql.SslCa = CertificateAuthorityFile;
            return new MySqlConnector.MySqlConnection(mySql.ConnectionString);
        }
        // Every provider that is not handled above is built as PostgreSQL, with 5432 for port 0
        // and the search path fixed to "public".
        var postgres = new NpgsqlConnectionStringBuilder {
            Host = Server, Port = Port == 0 ? 5432 : Port, Database = Database, Username = Username, Password = Password,
            Pooling = false, Timeout = 10, CommandTimeout = 30, SearchPath = "public", ApplicationName = "GalraNo LegalDesk",
            SslMode = AllowUnverifiedLocalConnection ? Npgsql.SslMode.Disable : Npgsql.SslMode.VerifyFull, IncludeErrorDetail = false };
        if (CertificateAuthorityFile.Length > 0) postgres.RootCertificate = CertificateAuthorityFile;
        return new NpgsqlConnection(postgres.ConnectionString);
    }

    /// <summary>
    /// A schema of 0 means the database is empty, and 2 to 6 means it is compatible, as
    /// ServerSchema.Inspect accepts. Any other value throws.
    /// </summary>
    public string TestConnection() {
        if (Provider == DatabaseProvider.SQLite) return "SQLite is included; no database server is required.";
        // The SELECT 1 round trip shows that the login works before the schema is inspected. The
        // connection is disposed when the method returns, including when it throws.
        using var connection = CreateConnection(""); connection.Open();
        using var query = connection.CreateCommand(); query.CommandText = "SELECT 1"; query.ExecuteScalar();
        var schema = ServerSchema.Inspect(connection, Provider);
        return schema switch {
            0 => "Connected to an empty database. Select initialization to create LegalDesk tables.",
            >= 2 and <= 6 => $"Connected to an existing LegalDesk database (schema {schema}).",
            _ => throw new System.IO.InvalidDataException("This database is not a compatible LegalDesk workspace.") };
    }
}
