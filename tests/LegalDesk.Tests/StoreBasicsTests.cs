/*
 * Covers the store's local rules: first-run setup and sign-in with lockout and password length,
 * licence gating of writes, record validation and case numbering, version conflicts, and the
 * workspace access policy that classifies client addresses. Each test builds its own Workspace, so
 * the data folder and injected clock start fresh, and most tests reach a writable store through
 * ws.Licensed.
 */
using System.Net;
using System.Text.Json;
using LegalDesk.Core;
using Xunit;

namespace LegalDesk.Tests;

public sealed class SignInTests
{
    [Fact]
    public void SetupSignsInAndOut()
    {
        using var ws = new Workspace();
        var store = ws.Open();
        Assert.True(store.NeedsSetup);
        store.Setup("Test Chambers", "owner", Workspace.OwnerPassword);
        // The username is trimmed before lookup.
        var session = store.Login(" owner ", Workspace.OwnerPassword);
        Assert.Equal(LocalRole.Owner, session.Role);
        Assert.Equal("Test Chambers", store.Firm);
        store.Logout();
        Assert.Null(store.Current);
        // After logout, reading Firm requires a session, and setup can run only once per data
        // folder.
        Assert.Throws<UnauthorizedAccessException>(() => store.Firm);
        Assert.Throws<InvalidOperationException>(() => store.Setup("Other", "owner2", Workspace.OwnerPassword));
    }

    [Fact]
    public void FiveWrongPasswordsLockThatName()
    {
        using var ws = new Workspace();
        var store = ws.Open();
        store.Setup("Test Chambers", "owner", Workspace.OwnerPassword);
        // Usernames match regardless of case, so failures for "OWNER" count against "owner". Every
        // failure gets the same generic message, and after five the correct password is refused
        // too.
        for (var i = 0; i < 5; i++) Assert.Equal("Username or password is incorrect.", Assert.Throws<InvalidOperationException>(() => store.Login("OWNER", "wrong password!")).Message);
        Assert.Contains("Too many attempts", Assert.Throws<InvalidOperationException>(() => store.Login("owner", Workspace.OwnerPassword)).Message);
    }

    [Fact]
    public void PasswordsUnderTwelveCharactersAreRefused()
    {
        using var ws = new Workspace();
        var store = ws.Open();
        // An eleven-character password is refused, and the failed setup leaves the store still
        // needing setup.
        Assert.Throws<ArgumentException>(() => store.Setup("Test Chambers", "owner", "eleven char"));
        Assert.True(store.NeedsSetup);
        // Exactly twelve characters pass; 257 are refused.
        PasswordRules.Validate("twelve chars");
        Assert.Throws<ArgumentException>(() => PasswordRules.Validate(new string('x', 257)));
    }
}

public sealed class LicensingTests
{
    [Fact]
    public void UnlicensedOwnerViewsButCannotSave()
    {
        using var ws = new Workspace();
        var store = ws.Open();
        store.Setup("Test Chambers", "owner", Workspace.OwnerPassword);
        store.Login("owner", Workspace.OwnerPassword);
        // Listing works without a licence; only saving is blocked.
        Assert.Empty(store.List("clients"));
        Assert.False(store.LicenseState.CanWrite);
        var refused = Assert.Throws<UnauthorizedAccessException>(() => store.Save("clients", null, Records.Client()));
        Assert.StartsWith("No active trial or yearly license", refused.Message);
    }

    [Fact]
    public void SignedLicenceLetsSavesThroughUntilExpiryOrClockRollback()
    {
        using var ws = new Workspace();
        // The licence started ten days before Today.
        var store = ws.Licensed();
        Assert.True(store.LicenseState.CanWrite);
        Assert.True(store.Save("clients", null, Records.Client()) > 0);
        ws.Today = ws.Today.AddMonths(1);
        Assert.True(store.LicenseState.CanWrite);
        // Stepping the clock back five days from the latest date seen counts as rollback, even
        // though the date is still inside the licence period.
        ws.Today = ws.Today.AddDays(-5);
        Assert.Equal("System date moved backwards. Correct the clock to enable editing.", store.LicenseState.Message);
        Assert.Throws<UnauthorizedAccessException>(() => store.Save("clients", null, Records.Client()));
        // A year beyond that date is past expiry.
        ws.Today = ws.Today.AddYears(1);
        Assert.StartsWith("License expired", store.LicenseState.Message);
        Assert.Throws<UnauthorizedAccessException>(() => store.Save("clients", null, Records.Client()));
    }

    [Fact]
    public void LicenceForAnotherDeviceIsRefused()
    {
        using var ws = new Workspace();
        var store = ws.Open();
        store.Setup("Test Chambers", "owner", Workspace.OwnerPassword);
        store.Login("owner", Workspace.OwnerPassword);
        var refused = Assert.Throws<InvalidDataException>(() => store.ImportLicenseText(ws.Signer.YearlyLicense("another-device", ws.Today)));
        Assert.Equal("License belongs to another installation.", refused.Message);
        Assert.False(store.LicenseState.CanWrite);
    }

    [Fact]
    public void EmbeddedKeyRefusesWhatTheTestSigned()
    {
        using var ws = new Workspace();
        // The public two-argument constructor uses the embedded key. That key rejects both
        // licences and owner proofs signed with the test key.
        using var store = new DeskStore(ws.Data, "test-device");
        store.Setup("Test Chambers", "owner", Workspace.OwnerPassword);
        store.Login("owner", Workspace.OwnerPassword);
        Assert.Equal("License signature is invalid.", Assert.Throws<InvalidDataException>(() => store.ImportLicenseText(ws.Signer.YearlyLicense(store.DeviceCode, DateOnly.FromDateTime(DateTime.Today)))).Message);
        Assert.Equal("Owner verification signature is invalid.", Assert.Throws<InvalidDataException>(() => store.VerifyGoogleOwner(ws.Signer.OwnerProof(store.DeviceCode, "secret"), "secret")).Message);
        Assert.False(store.LicenseState.CanWrite);
    }
}

public sealed class RecordRuleTests
{
    [Fact]
    public void ClientAndCaseAreSavedListedAndNumbered()
    {
        using var ws = new Workspace();
        var store = ws.Licensed();
        // A blank number is filled in. With CASE-000001 auto-assigned and CASE-000002 entered by
        // hand, the third case skips to CASE-000003.
        var client = store.Save("clients", null, Records.Client());
        var first = store.Save("cases", null, Records.Case(client));
        store.Save("cases", null, Records.Case(client, "CASE-000002"));
        var third = store.Save("cases", null, Records.Case(client));
        var cases = store.List("cases");
        Assert.Equal("CASE-000001", cases.Single(row => Convert.ToInt64(row["id"]) == first)["number"]);
        Assert.Equal("CASE-000003", cases.Single(row => Convert.ToInt64(row["id"]) == third)["number"]);
        Assert.Equal("Meera Iyer", Assert.Single(store.List("clients"))["name"]);
    }

    [Fact]
    public void RequiredChoiceDateAndMoneyRules()
    {
        using var ws = new Workspace();
        var store = ws.Licensed();
        Assert.Equal("Client name is required.", Assert.Throws<ArgumentException>(() => store.Save("clients", null, Records.Client(" "))).Message);
        var client = store.Save("clients", null, Records.Client());
        var bad = Records.Case(client); bad["status"] = "Pending";
        Assert.Equal("Select a valid Status.", Assert.Throws<ArgumentException>(() => store.Save("cases", null, bad)).Message);
        var caseId = store.Save("cases", null, Records.Case(client));
        // Dates must be year-month-day; the day-first form is refused.
        Assert.Equal("Hearing date must be a valid date.", Assert.Throws<ArgumentException>(() => store.Save("hearings", null, new Dictionary<string, string> { ["case_id"] = caseId.ToString(), ["date"] = "31-12-2026", ["purpose"] = "Arguments" })).Message);
        Dictionary<string, string> Invoice(string amount) => new() { ["number"] = "INV-" + Guid.NewGuid().ToString("N")[..6], ["case_id"] = caseId.ToString(), ["date"] = "2026-06-01", ["due_date"] = "2026-06-30", ["description"] = "Fees", ["amount"] = amount };
        // Refused: three decimals, negative, zero, a thousands separator, and a value over the
        // upper limit.
        foreach (var amount in new[] { "12.345", "-5", "0", "1,000", "1000000000.01" })
            Assert.Throws<ArgumentException>(() => store.Save("invoices", null, Invoice(amount)));
        var invoice = store.Save("invoices", null, Invoice("1234.50"));
        // Amounts are stored in minor units: 1234.50 becomes 123450.
        Assert.Equal(123450L, Convert.ToInt64(store.List("invoices").Single(row => Convert.ToInt64(row["id"]) == invoice)["amount"]));
    }

    [Fact]
    public void StaleVersionIsAConflict()
    {
        using var ws = new Workspace();
        var store = ws.Licensed();
        var client = store.Save("clients", null, Records.Client());
        // Version 1 matches the new record, so the first save succeeds and bumps it to 2.
        // Resending the same edit with version 1 is then a conflict.
        var edit = Records.Client("Meera S. Iyer"); edit["_version"] = "1";
        store.Save("clients", client, edit);
        Assert.Contains("changed on another computer", Assert.Throws<InvalidOperationException>(() => store.Save("clients", client, edit)).Message);
        Assert.Equal(2L, Convert.ToInt64(Assert.Single(store.List("clients"))["version"]));
    }
}

public sealed class WorkspaceAccessPolicyTests
{
    [Fact]
    public void ValidationAcceptsPrivateSubnetsOnly()
    {
        // The default policy is Local.
        Assert.Equal(WorkspaceAccessMode.Local, WorkspaceAccessPolicy.Default.Validate().Mode);
        // Subnets are trimmed when validated.
        Assert.Equal(["10.20.0.0/24"], new WorkspaceAccessPolicy(WorkspaceAccessMode.Vpn, [" 10.20.0.0/24 "]).Validate().VpnSubnets);
        // VPN mode refuses: no subnets, a public range, a prefix wider than its private block, a
        // prefix over 32, IPv6, and a bare address without a prefix.
        foreach (var subnets in new[] { new string[0], ["8.8.8.0/24"], ["10.0.0.0/7"], ["172.16.0.0/8"], ["10.0.0.0/33"], ["fd00::/64"], ["10.1.2.3"] })
            Assert.Throws<ArgumentException>(() => new WorkspaceAccessPolicy(WorkspaceAccessMode.Vpn, subnets).Validate());
        // An undefined mode value fails validation.
        Assert.Throws<ArgumentException>(() => new WorkspaceAccessPolicy((WorkspaceAccessMode)7, []).Validate());
        // A policy survives a JSON round trip and still validates with its mode.
        Assert.True(JsonSerializer.Deserialize<WorkspaceAccessPolicy>(JsonSerializer.Serialize(new WorkspaceAccessPolicy(WorkspaceAccessMode.Lan, [])))!.Validate().Mode == WorkspaceAccessMode.Lan);
    }

    [Theory]
    [InlineData(WorkspaceAccessMode.Local, null, null, null)]
    [InlineData(WorkspaceAccessMode.Lan, UserAccessKind.Lan, null, null)]
    [InlineData(WorkspaceAccessMode.Vpn, UserAccessKind.Lan, UserAccessKind.Vpn, null)]
    public void ClassifiesByMode(WorkspaceAccessMode mode, UserAccessKind? lan, UserAccessKind? vpn, UserAccessKind? outside)
    {
        // Only VPN mode gets a subnet, because the other modes validate with none.
        var policy = new WorkspaceAccessPolicy(mode, mode == WorkspaceAccessMode.Vpn ? ["10.20.0.0/24"] : []);
        var host = IPAddress.Parse("192.168.1.10");
        // Loopback and the host's own address, including its IPv4-mapped IPv6 form, classify as
        // Local in every mode.
        Assert.Equal(UserAccessKind.Local, policy.Classify(IPAddress.Loopback, host, 24));
        Assert.Equal(UserAccessKind.Local, policy.Classify(IPAddress.Parse("::ffff:192.168.1.10"), host, 24));
        // The host's /24 counts as Lan in Lan and VPN modes and is unclassified in Local mode; the
        // VPN subnet is recognized only in VPN mode.
        Assert.Equal(lan, policy.Classify(IPAddress.Parse("192.168.1.77"), host, 24));
        Assert.Equal(vpn, policy.Classify(IPAddress.Parse("10.20.0.5"), host, 24));
        // A private address outside both the host's subnet and the VPN subnets is unclassified in
        // every case given.
        Assert.Equal(outside, policy.Classify(IPAddress.Parse("192.168.2.5"), host, 24));
        Assert.Null(policy.Classify(IPAddress.Parse("8.8.8.8"), host, 24));
    }
}
