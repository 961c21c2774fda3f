using System.IO.Compression;
using LegalDesk.Core;
using Microsoft.Data.Sqlite;
using Xunit;

namespace LegalDesk.Tests;

public sealed class BackupTests
{
    [Fact]
    public void RestoreBringsBackTheDataAndSignsEveryoneOut()
    {
        using var ws = new Workspace();
        var store = ws.Licensed();
        var caseId = store.Save("cases", null, Records.Case(store.Save("clients", null, Records.Client())));
        store.ImportDocument(caseId, ws.File("order.pdf", "order text"));
        var archive = ws.NewPath("backup.zip");
        store.Backup(archive);
        // A second backup to an existing path throws IOException instead of overwriting the first
        // archive.
        Assert.Throws<IOException>(() => store.Backup(archive));
        store.Save("clients", null, Records.Client("Later Client"));
        store.Restore(archive);
        // A successful restore signs everyone out, so the owner must log in again before reading
        // the restored records.
        Assert.Null(store.Current);
        store.Login("owner", Workspace.OwnerPassword);
        // Only the client saved before the backup remains; the later client is gone.
        Assert.Single(store.List("clients"));
        Assert.Equal("order text", File.ReadAllText(store.DocumentPath(Convert.ToInt64(Assert.Single(store.Documents())["id"]))));
    }

    [Fact]
    public void ArchiveWithAnUnexpectedPathIsRefused()
    {
        using var ws = new Workspace();
        var store = ws.Licensed();
        var archive = ws.NewPath("backup.zip");
        store.Backup(archive);
        // Adds an entry whose path climbs out of the documents folder, so the archive no longer
        // matches what Backup wrote.
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Update)) using (var writer = new StreamWriter(zip.CreateEntry("documents/../../escape.txt").Open())) writer.Write("x");
        Assert.Equal("Backup contains an unexpected path.", Assert.Throws<InvalidDataException>(() => store.Restore(archive)).Message);
        // A refused restore leaves the current session signed in.
        Assert.NotNull(store.Current);
    }

    [Fact]
    public void EncryptedBackupRoundTripsOnlyWithItsKeyAndUnaltered()
    {
        using var ws = new Workspace();
        var store = ws.Licensed();
        store.Save("clients", null, Records.Client());
        var key = BackupEncryption.NewRecoveryKey();
        Assert.Equal(43, key.Length);
        var archive = ws.NewPath("backup.ngldb");
        store.BackupEncrypted(archive, key);
        store.Save("clients", null, Records.Client("Later Client"));
        const string refused = "The recovery key is incorrect or the encrypted backup was altered. No existing records were changed.";
        Assert.Equal(refused, Assert.Throws<InvalidDataException>(() => store.RestoreEncrypted(archive, BackupEncryption.NewRecoveryKey())).Message);
        // Text that is not in the recovery key's form is refused with ArgumentException, not the
        // decryption message.
        Assert.Throws<ArgumentException>(() => store.RestoreEncrypted(archive, "my gmail password"));
        var altered = ws.NewPath("altered.ngldb");
        // Flips one bit 40 bytes before the end of the file; the same refusal as a wrong key must
        // follow.
        var bytes = File.ReadAllBytes(archive); bytes[^40] ^= 1; File.WriteAllBytes(altered, bytes);
        Assert.Equal(refused, Assert.Throws<InvalidDataException>(() => store.RestoreEncrypted(altered, key)).Message);
        // Both clients remain, so neither refused restore changed any records.
        Assert.Equal(2, store.List("clients").Count);
        store.RestoreEncrypted(archive, key);
        Assert.Null(store.Current);
        store.Login("owner", Workspace.OwnerPassword);
        Assert.Single(store.List("clients"));
    }
}

public sealed class UserAndAuditTests
{
    const string StaffPassword = "staff password 1";

    [Fact]
    public void StaffSeeAndWriteOnlyWhatTheirModulesAllow()
    {
        using var ws = new Workspace();
        var store = ws.Licensed();
        var client = store.Save("clients", null, Records.Client());
        // A module map granting only employees is refused outright with ArgumentException.
        Assert.Throws<ArgumentException>(() => store.AddUser("clerk", StaffPassword, LocalRole.Staff, new() { ["employees"] = ModuleAccess.View }));
        store.AddUser("clerk", StaffPassword, LocalRole.Staff, new() { ["clients"] = ModuleAccess.View, ["cases"] = ModuleAccess.Edit });
        store.AddUser("reader", StaffPassword, LocalRole.Viewer);
        store.Logout();
        store.Login("clerk", StaffPassword);
        Assert.Single(store.List("clients"));
        Assert.True(store.Save("cases", null, Records.Case(client)) > 0);
        Assert.Throws<UnauthorizedAccessException>(() => store.Save("clients", null, Records.Client("Other")));
        Assert.Throws<UnauthorizedAccessException>(() => store.List("hearings"));
        Assert.Throws<UnauthorizedAccessException>(() => store.List("employees"));
        Assert.Throws<UnauthorizedAccessException>(() => store.Users());
        // The dashboard shows only figures for modules the clerk may view: clients and cases, not
        // hearings or the others.
        Assert.Equal(["Active_cases", "Clients"], store.Dashboard().Keys.Order());
        store.Logout();
        store.Login("reader", StaffPassword);
        Assert.Single(store.List("clients"));
        // A Viewer given no module map still gets View on cases.
        Assert.Equal(ModuleAccess.View, store.GetModuleAccess()["cases"]);
        Assert.Throws<UnauthorizedAccessException>(() => store.Save("clients", null, Records.Client("Other")));
    }

    [Fact]
    public void OwnerManagesAccountsButNotTheirOwnLockout()
    {
        using var ws = new Workspace();
        var store = ws.Licensed();
        store.AddUser("clerk", StaffPassword, LocalRole.Staff);
        var users = store.Users();
        long Id(string name) => Convert.ToInt64(users.Single(row => (string)row["username"]! == name)["id"]);
        // The owner cannot lock themselves out, either by disabling their own account or by
        // demoting it.
        Assert.Equal("You cannot disable your own account.", Assert.Throws<InvalidOperationException>(() => store.DisableUser(Id("owner"))).Message);
        Assert.Contains("Keep your own owner account active", Assert.Throws<InvalidOperationException>(() => store.SetUserPermissions(Id("owner"), LocalRole.Staff, true, new(true, true, false))).Message);
        store.SetModuleAccess(Id("clerk"), new() { ["tasks"] = ModuleAccess.Add });
        Assert.Equal(ModuleAccess.Add, store.GetModuleAccess(Id("clerk"))["tasks"]);
        // Modules missing from the map fall back to None.
        Assert.Equal(ModuleAccess.None, store.GetModuleAccess(Id("clerk"))["clients"]);
        // An empty module map for the owner account is refused.
        Assert.Throws<ArgumentException>(() => store.SetModuleAccess(Id("owner"), new()));
        store.SetUserPermissions(Id("clerk"), LocalRole.Staff, true, new(false, true, false));
        Assert.Equal(new UserAccess(false, true, false), store.GetUserAccess(Id("clerk")));
        store.Logout();
        // These access flags stop the clerk signing in with UnauthorizedAccessException, while a
        // wrong password or disabled account gives InvalidOperationException.
        Assert.Throws<UnauthorizedAccessException>(() => store.Login("clerk", StaffPassword));
        store.Login("owner", Workspace.OwnerPassword);
        store.SetUserPermissions(Id("clerk"), LocalRole.Staff, true, new(true, false, false));
        store.ResetPassword(Id("clerk"), "a new password");
        store.Logout();
        Assert.Throws<InvalidOperationException>(() => store.Login("clerk", StaffPassword));
        store.Login("clerk", "a new password");
        // Without View on cases, a task may still be added with its optional case link left blank.
        Assert.True(store.Save("tasks", null, new Dictionary<string, string> { ["title"] = "File reply", ["due_date"] = "2026-12-20", ["status"] = "Pending" }) > 0);
        store.Logout();
        store.Login("owner", Workspace.OwnerPassword);
        store.DisableUser(Id("clerk"));
        store.Logout();
        Assert.Throws<InvalidOperationException>(() => store.Login("clerk", "a new password"));
    }

    [Fact]
    public void AuditLogRecordsActionsAndRefusesUpdates()
    {
        using var ws = new Workspace();
        var store = ws.Licensed();
        store.Save("clients", null, Records.Client());
        var log = store.AuditLog();
        // Newest entry first; setting up the licensed workspace already writes Setup, Login and
        // the license entry.
        Assert.Equal(["Saved clients", "Yearly license cached", "Login", "Setup"], log.Select(row => (string)row["action"]!));
        Assert.Equal("owner", log[0]["actor"]);
        // Pooling is off so the file is not held open by a pooled connection once this one is
        // disposed.
        using var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(ws.Data, "legaldesk.sqlite"), Pooling = false }.ToString());
        db.Open();
        using var update = db.CreateCommand();
        update.CommandText = "UPDATE audit SET actor='someone else'";
        Assert.Contains("Audit is append only", Assert.Throws<SqliteException>(() => update.ExecuteNonQuery()).Message);
        update.CommandText = "DELETE FROM audit";
        // Deletes are refused as well as updates.
        Assert.Throws<SqliteException>(() => update.ExecuteNonQuery());
    }
}

public sealed class FirmProfileTests
{
    [Fact]
    public void FirmNameAndProfileAreSavedTogether()
    {
        using var ws = new Workspace();
        var store = ws.Licensed();
        store.SetFirm("Rao Chambers");
        Assert.Equal("Rao Chambers", store.Firm);
        store.SaveProfile(Profiles.Firm("Owner@Example.in") with { PracticeAreas = ["Civil", "civil ", "Tax"] });
        // The email is stored lower-cased.
        Assert.Equal("owner@example.in", store.Profile!.Email);
        // Practice areas are trimmed and de-duplicated without regard to case; "civil " folds into
        // "Civil".
        Assert.Equal(["Civil", "Tax"], store.Profile.PracticeAreas);
        // Saving the profile replaces the firm name with the profile's name.
        Assert.Equal("Rao & Associates", store.Firm);
        store.SetFirm("Rao Law Offices");
        // Setting the firm name also renames the saved profile, so the two never differ.
        Assert.Equal("Rao Law Offices", store.Profile.Name);
        Assert.Equal("Rao Law Offices", store.Firm);
    }

    [Fact]
    public void ProfileValidation()
    {
        var valid = Profiles.Firm();
        Assert.Equal("Enter a valid firm email address.", Assert.Throws<ArgumentException>(() => (valid with { Email = "Asha <owner@example.in>" }).Validated()).Message);
        // A six-character PIN with a letter fails the digit rule; a five-character one fails the
        // length rule below.
        Assert.Equal("PIN code must contain six digits.", Assert.Throws<ArgumentException>(() => (valid with { PostalCode = "56000A" }).Validated()).Message);
        Assert.Equal("PIN code must contain 6–6 characters.", Assert.Throws<ArgumentException>(() => (valid with { PostalCode = "56001" }).Validated()).Message);
        // The country code is case-sensitive, so lower-case "in" is refused.
        Assert.Equal("This release supports India registrations.", Assert.Throws<ArgumentException>(() => (valid with { CountryCode = "in" }).Validated()).Message);
        Assert.Equal("Choose between 1 and 30 practice areas.", Assert.Throws<ArgumentException>(() => (valid with { PracticeAreas = [] }).Validated()).Message);
        Assert.Equal("Website must be an http:// or https:// address.", Assert.Throws<ArgumentException>(() => (valid with { Website = "ftp://rao.in" }).Validated()).Message);
    }
}
