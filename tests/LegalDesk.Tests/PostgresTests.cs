/*
 * Checks the PostgreSQL back end of DeskStore against a live server: creating a store in a fresh
 * database, saving, backing up and restoring, and refusing databases and servers it must not use.
 * Admin runs a single statement as the test role on the postgres database or a given one, and
 * Database creates a uniquely named database on construction and drops it on dispose.
 */
using LegalDesk.Core;
using Npgsql;
using Xunit;

namespace LegalDesk.Tests;

/// <summary>
/// Runs against the PostgreSQL server that test.sh starts on this machine, each test in a database
/// of its own. Without that server these tests fail; they are never skipped.
/// </summary>
public sealed class PostgresTests
{
    const string Role = "legaldesk_test", Password = "legaldesk-test-password";
    /// <summary>
    /// Only the database name and whether the store may initialize an empty database vary between
    /// tests.
    /// </summary>
    static DatabaseOptions Options(string database, bool initialize = true) => new(DatabaseProvider.PostgreSql, "127.0.0.1", 5432, database, Role, Password, false, true, "", initialize);
    static void Admin(string sql, string database = "postgres")
    {
        using var connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder { Host = "127.0.0.1", Port = 5432, Database = database, Username = Role, Password = Password, Pooling = false, SslMode = SslMode.Disable }.ToString());
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        command.ExecuteNonQuery();
    }
    sealed class Database : IDisposable
    {
        /// <summary>
        /// Twelve hex digits of a new GUID keep names unique, and the name needs no quoting since
        /// it holds only lowercase letters, digits and an underscore.
        /// </summary>
        public string Name { get; } = "legaldesk_" + Guid.NewGuid().ToString("N")[..12];
        public Database() => Admin("CREATE DATABASE " + Name);
        /// <summary>
        /// FORCE drops the database even while the store still holds connections to it.
        /// </summary>
        public void Dispose() => Admin($"DROP DATABASE IF EXISTS {Name} WITH (FORCE)");
    }

    [Fact]
    public void StoreInitializesSavesBacksUpAndRestores()
    {
        using var database = new Database();
        using var ws = new Workspace();
        Assert.StartsWith("Connected to an empty database.", Options(database.Name).TestConnection());
        var store = ws.Licensed(options: Options(database.Name));
        Assert.Equal(DatabaseProvider.PostgreSql, store.Provider);
        var client = store.Save("clients", null, Records.Client());
        var caseId = store.Save("cases", null, Records.Case(client));
        Assert.Equal("CASE-000001", Assert.Single(store.List("cases"))["number"]);
        // Once the first store has initialized it, the database reports schema 6.
        Assert.Equal("Connected to an existing LegalDesk database (schema 6).", Options(database.Name).TestConnection());
        // A second store with another data folder can't attach to a database that already has a
        // host.
        Assert.Contains("already has a LegalDesk host", Assert.Throws<InvalidOperationException>(() => new DeskStore(ws.Data + "-second", Options(database.Name))).Message);
        var archive = ws.NewPath("server-backup.zip");
        store.Backup(archive);
        store.Save("clients", null, Records.Client("Later Client"));
        // Restore discards the client saved after the backup and signs everyone out.
        store.Restore(archive);
        Assert.Null(store.Current);
        store.Login("owner", Workspace.OwnerPassword);
        Assert.Equal("Meera Iyer", Assert.Single(store.List("clients"))["name"]);
        // Saves still succeed after restore, and new ids continue past the restored ones instead
        // of colliding.
        Assert.True(store.Save("hearings", null, new Dictionary<string, string> { ["case_id"] = caseId.ToString(), ["date"] = "2026-07-01", ["purpose"] = "Framing of issues" }) > 0);
        Assert.True(store.Save("clients", null, Records.Client("New After Restore")) > client);
    }

    [Fact]
    public void UnrelatedTablesEmptyDatabasesAndUnsafeServersAreRefused()
    {
        using var database = new Database();
        using var ws = new Workspace();
        // An empty database is refused when the store is told not to initialize it.
        Assert.StartsWith("This database is empty.", Assert.Throws<InvalidOperationException>(() => new DeskStore(ws.Data, Options(database.Name, initialize: false))).Message);
        Admin("CREATE TABLE ledger(id integer)", database.Name);
        // A table the store did not create marks the database as not dedicated, and a connection
        // test refuses it too.
        Assert.StartsWith("Choose a dedicated empty database", Assert.Throws<InvalidDataException>(() => new DeskStore(ws.Data, Options(database.Name))).Message);
        Assert.Throws<InvalidDataException>(() => Options(database.Name).TestConnection());
        foreach (var system in new[] { "postgres", "template1", "Master" })
            Assert.Equal("Choose a dedicated firm database; system databases cannot be used.", Assert.Throws<ArgumentException>(() => Options(system).Validate()).Message);
        Assert.Contains("Public database servers are not enabled", Assert.Throws<ArgumentException>(() => (Options(database.Name) with { Server = "8.8.8.8" }).TestConnection()).Message);
        // Public servers are refused outright, and a private but non-local server is refused as
        // well.
        Assert.Contains("allowed only on this computer", Assert.Throws<ArgumentException>(() => (Options(database.Name) with { Server = "10.1.2.3" }).TestConnection()).Message);
        Assert.Throws<ArgumentException>(() => (Options(database.Name) with { Username = "" }).Validate());
    }
}
