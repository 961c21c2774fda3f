/*
 * Runs an office host on the loopback address and talks to it through OfficeClient as a staff
 * computer would, checking that records, documents, exports and sign-in rules hold over the
 * connection. StartAsync gives each test its own workspace, licensed store, staff account and
 * host, and the caller disposes the workspace and host. The client pins the host by the SHA-256 of
 * its certificate from the pairing details, and the token issued at login authorizes each later
 * call.
 */
using System.IO.Compression;
using System.Net;
using LegalDesk.Core;
using LegalDesk.Host;
using Xunit;

namespace LegalDesk.Tests;

/// <summary>
/// A firm host on 127.0.0.1 at a port the system picks, its store licensed with the test's key,
/// store calls dispatched one at a time as the desktop program does.
/// </summary>
public sealed class OfficeTests
{
    const string StaffPassword = "staff password 1";

    static async Task<(Workspace Ws, DeskStore Store, OfficeHost Host)> StartAsync()
    {
        var ws = new Workspace();
        var store = ws.Licensed();
        store.AddUser("clerk", StaffPassword, LocalRole.Staff);
        var one = new SemaphoreSlim(1, 1);
        // The semaphore is released in finally so a throwing store call doesn't block later
        // requests.
        var host = await OfficeHost.StartInternal(store, IPAddress.Loopback, 24, 0, async action => { await one.WaitAsync(); try { return action(); } finally { one.Release(); } });
        return (ws, store, host);
    }

    [Fact]
    public async Task StaffComputerWorksThroughTheOfficeHost()
    {
        var (ws, store, host) = await StartAsync();
        using var _ = ws; await using var __ = host;
        Assert.StartsWith("https://127.0.0.1:", host.Pairing.Address);
        // The fingerprint is passed in lower case here and as given further down, so both
        // spellings are accepted.
        using var client = new OfficeClient(host.Pairing.Address, host.Pairing.CertificateSha256.ToLowerInvariant());
        Assert.False(client.NeedsSetup);
        Assert.Equal(LocalRole.Staff, client.Login("clerk", StaffPassword)!.Role);
        Assert.Equal(("Test Chambers", true), (client.Firm, client.LicenseState.CanWrite));
        var clientId = client.Save("clients", null, Records.Client());
        var row = Assert.Single(client.List("clients"));
        Assert.Equal((clientId, "Meera Iyer", 1L), ((long)row["id"]!, (string)row["name"]!, (long)row["version"]!));
        // Updates must carry the row version read from a list; the _version field supplies it, and
        // a newly saved client is version 1.
        Assert.Equal("Refresh the record before updating it; a record version is required.", Assert.Throws<ArgumentException>(() => client.Save("clients", clientId, Records.Client("Meera S. Iyer"))).Message);
        client.Save("clients", clientId, new Dictionary<string, string?>(Records.Client("Meera S. Iyer")!) { ["_version"] = "1" });
        var caseId = client.Save("cases", null, Records.Case(clientId));
        Assert.Equal(1L, client.Dashboard()["Active_cases"]);
        var document = client.ImportDocument(caseId, ws.File("Written Statement.pdf", "statement"));
        Assert.Equal("Written Statement.pdf", Assert.Single(client.Documents())["name"]);
        var view = client.CreateDocumentViewCopy(document);
        // The view copy keeps the document's name and contents and is read-only; disposing the
        // client deletes it.
        Assert.Equal(("Written Statement.pdf", "statement"), (Path.GetFileName(view), File.ReadAllText(view)));
        Assert.True(File.GetAttributes(view).HasFlag(FileAttributes.ReadOnly));
        var export = ws.NewPath("clients.csv");
        client.ExportCsv("clients", export);
        Assert.Contains("\"Meera S. Iyer\"", File.ReadAllText(export));
        client.ExportCsv("cases", export, [caseId]);
        Assert.Contains("\"CASE-000001\"", File.ReadAllText(export));
        // A staff session can't back up, restore or submit the registration.
        Assert.Throws<UnauthorizedAccessException>(() => client.Backup(ws.NewPath("denied.zip")));
        Assert.Throws<InvalidOperationException>(() => client.Restore(export));
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.SubmitRegistrationAsync(true));

        // A second client reusing the first one's token shows that logout ends the session on the
        // host, not only in the client.
        using var oldSession = new OfficeClient(host.Pairing.Address, host.Pairing.CertificateSha256) { token = client.token };
        client.Logout();
        Assert.Null(client.Current);
        Assert.Equal("Office session expired. Sign in again.", Assert.Throws<UnauthorizedAccessException>(() => oldSession.Firm).Message);

        client.Login("owner", Workspace.OwnerPassword);
        var backup = ws.NewPath("office-backup.zip");
        client.Backup(backup);
        using (var zip = ZipFile.OpenRead(backup)) Assert.Contains(zip.Entries, entry => entry.FullName == "legaldesk.sqlite");
        // The owner's office login becomes the host store's current user.
        Assert.Equal("owner", store.Current!.Username);
        client.Dispose();
        Assert.False(File.Exists(view));
    }

    [Fact]
    public async Task WrongCertificateLockoutAndRevokedAccessAreRefused()
    {
        var (ws, store, host) = await StartAsync();
        using var _ = ws; await using var __ = host;
        // A client pinned to a different fingerprint fails at the connection, so the clerk's
        // credentials never reach the host and nothing is audited under that name.
        using (var impostor = new OfficeClient(host.Pairing.Address, new string('A', 64)))
            Assert.Throws<IOException>(() => impostor.Login("clerk", StaffPassword));
        Assert.DoesNotContain(store.AuditLog(), entry => (string)entry["actor"]! == "clerk");
        using var client = new OfficeClient(host.Pairing.Address, host.Pairing.CertificateSha256);
        // Five wrong passwords lock the owner account; the sixth attempt is refused even with the
        // right password, while the clerk on the same client still signs in.
        for (var i = 0; i < 5; i++) Assert.Equal("Username or password is incorrect.", Assert.Throws<UnauthorizedAccessException>(() => client.Login("owner", "wrong password!")).Message);
        Assert.Contains("Too many login attempts", Assert.Throws<UnauthorizedAccessException>(() => client.Login("owner", Workspace.OwnerPassword)).Message);
        client.Login("clerk", StaffPassword);
        Assert.Empty(client.List("clients"));
        var clerk = Convert.ToInt64(store.Users().Single(u => (string)u["username"]! == "clerk")["id"]);
        // After the host changes the clerk's permissions with these arguments, both the live
        // session and a fresh login are refused.
        store.SetUserPermissions(clerk, LocalRole.Staff, true, new(false, true, false));
        Assert.Throws<UnauthorizedAccessException>(() => client.List("clients"));
        Assert.Throws<UnauthorizedAccessException>(() => client.Login("clerk", StaffPassword));
    }

    [Theory]
    [InlineData("http://127.0.0.1:5443")]
    [InlineData("https://8.8.8.8:5443")]
    [InlineData("https://office.example.in:5443")]
    [InlineData("https://192.168.1.10")]
    [InlineData("https://192.168.1.10:5443/rpc")]
    [InlineData("https://192.168.1.10:5443/?x=1")]
    [InlineData("https://admin@192.168.1.10:5443")]
    [InlineData("192.168.1.10:5443")]
    public void OnlyPrivateHttpsAddressesWithAPortAreAccepted(string address)
    {
        // Each address in the data breaks one rule: plain http, a public or named host, a missing
        // port, a path, a query, user info or a missing scheme.
        Assert.Throws<ArgumentException>(() => new OfficeClient(address, new string('a', 64)));
        // A malformed certificate code is refused, while a private https address with a port and a
        // 64-character code is accepted.
        Assert.Throws<ArgumentException>(() => new OfficeClient("https://192.168.1.10:5443", "not-a-certificate-code"));
        new OfficeClient("https://192.168.1.10:5443", new string('a', 64)).Dispose();
    }
}
