/*
 * Exercises the store's registration-server and Google owner onboarding flows against in-process
 * HTTP stubs, where a lambda switching on the request path produces every response.
 * RegistrationServerTests takes one store through server configuration, registration submission, a
 * payment checkout, a server licence refresh that takes away write access, and a trial refresh
 * that gives it back. OnboardingServer stands in for the onboarding API. It records each request
 * body in Bodies and signs proofs with the workspace's test key, and its Store must be set before
 * any request whose answer reads the device code. GoogleOwnerTests use it to check owner
 * registration, the PKCE flow start, one-time password recovery and the write block on a recovered
 * firm.
 */
using System.Net;
using System.Text.Json;
using LegalDesk.Core;
using Xunit;

namespace LegalDesk.Tests;

public sealed class RegistrationServerTests
{
    [Fact]
    public async Task RegistrationTrialPaymentAndLicenceRefresh()
    {
        using var ws = new Workspace();
        // The handler lambda below captures store before ws.Open returns, hence null!; the trial
        // branch reads store.DeviceCode only when a request arrives, by which time it is assigned.
        DeskStore store = null!;
        // Holds the registration request body so the test can inspect what the store sent after
        // the call finishes.
        JsonElement submitted = default;
        // A factory rather than a handler instance, handed to ws.Open so the store can create
        // handlers itself.
        var handler = () => new StubHandler(async request =>
        {
            // Every stubbed call must carry a Bearer authorization header; a missing one throws
            // here and fails the store's request.
            Assert.Equal("Bearer", request.Headers.Authorization!.Scheme);
            // The registrations branch stores the body in submitted inside the expression and
            // answers 201 only when that body is a JSON object, else 400. The licence branch
            // answers 402 with an error text that the test later expects as an exception message.
            return request.RequestUri!.AbsolutePath switch
            {
                "/legaldesk/api/registrations" => StubHandler.Json(new { data = new { id = "REG-1", status = "PENDING" } }, (submitted = await StubHandler.Body(request)).ValueKind == JsonValueKind.Object ? HttpStatusCode.Created : HttpStatusCode.BadRequest),
                "/legaldesk/api/registrations/REG-1/trial" => StubHandler.Json(new { data = new { licenses = new[] { JsonDocument.Parse(ws.Signer.Trial(store.DeviceCode, ws.Today)).RootElement }, extension = "available", extensionStartsOn = (string?)null } }),
                "/legaldesk/api/registrations/REG-1/payment-session" => StubHandler.Json(new { data = new { paymentToken = "tok en/1" } }),
                "/legaldesk/api/registrations/REG-1/license" => StubHandler.Json(new { error = "No active entitlement for this firm." }, HttpStatusCode.PaymentRequired),
                _ => StubHandler.Json(new { error = "Unknown path." }, HttpStatusCode.NotFound)
            };
        });
        store = ws.Open(handler);
        store.Setup("Test Chambers", "owner", Workspace.OwnerPassword);
        store.Login("owner", Workspace.OwnerPassword);
        // With no registration server configured, submission is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.SubmitRegistrationAsync(true));
        // Each is rejected: plain http, a path other than the accepted one, user info, a query
        // string, and a file path.
        foreach (var address in new[] { "http://reg.example.in", "https://reg.example.in/other", "https://user@reg.example.in", "https://reg.example.in/?x=1", "C:\\Registration" })
            Assert.Throws<ArgumentException>(() => store.ConfigureRegistrationServer(address));
        // Whitespace, a port and the trailing path are accepted; the next line shows the stored
        // address keeps only scheme, host and port.
        store.ConfigureRegistrationServer(" https://reg.example.in:8443/legaldesk/ ");
        Assert.Equal("https://reg.example.in:8443", store.Registration.ServerAddress);
        // The server is now set, but no firm profile is saved yet, so submission is still refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.SubmitRegistrationAsync(true));
        store.SaveProfile(Profiles.Firm());
        // Once the profile exists, passing false is refused with ArgumentException, while true
        // goes through below.
        await Assert.ThrowsAsync<ArgumentException>(() => store.SubmitRegistrationAsync(false));
        await store.SubmitRegistrationAsync(true);
        Assert.Equal(("REG-1", "PENDING"), (store.Registration.RegistrationId, store.Registration.Status));
        // The submitted body carries this installation's device code and the saved profile's
        // postal code.
        Assert.Equal(store.DeviceCode, submitted.GetProperty("device").GetString());
        Assert.Equal("560001", submitted.GetProperty("profile").GetProperty("postalCode").GetString());

        // The checkout URI is built from the stored server address plus the subscribe path. The
        // token goes in the fragment with escaping, so "tok en/1" becomes tok%20en%2F1 (space to
        // %20, slash to %2F).
        var checkout = await store.BeginYearlyPaymentAsync();
        Assert.Equal("https://reg.example.in:8443/legaldesk/subscribe", checkout.GetLeftPart(UriPartial.Path));
        Assert.Equal("#paymentToken=tok%20en%2F1", checkout.Fragment);

        store.ImportLicenseText(ws.Signer.YearlyLicense(store.DeviceCode, ws.Today));
        Assert.True(store.LicenseState.CanWrite);
        // The 402 from the licence endpoint surfaces as InvalidOperationException with the
        // server's error text. The next line shows that the failed refresh also removes the write
        // access granted by the locally imported licence.
        Assert.Equal("No active entitlement for this firm.", (await Assert.ThrowsAsync<InvalidOperationException>(() => store.RefreshServerLicenseAsync())).Message);
        Assert.False(store.LicenseState.CanWrite);

        // The trial refresh returns the extension fields as TrialStatus and installs the 30-day
        // trial. Starting on day 0 with expiry on day 30, the message counts 30 days and names day
        // 29 as the last usable day.
        var trial = await store.RefreshTrialAsync();
        Assert.Equal(new TrialStatus("available", null), trial);
        Assert.Equal($"Free trial • 30 days remaining • through {ws.Today.AddDays(29):dd-MM-yyyy}", store.LicenseState.Message);
        Assert.True(store.Save("clients", null, Records.Client()) > 0);
    }

    [Fact]
    public async Task UnreachableServerIsAnIOException()
    {
        using var ws = new Workspace();
        // Every request throws HttpRequestException. The test expects both the store and
        // GoogleOnboardingClient to report that as IOException.
        var store = ws.Open(() => new StubHandler(_ => throw new HttpRequestException("refused")));
        store.Setup("Test Chambers", "owner", Workspace.OwnerPassword);
        store.Login("owner", Workspace.OwnerPassword);
        store.ConfigureRegistrationServer("https://reg.example.in");
        store.SaveProfile(Profiles.Firm());
        await Assert.ThrowsAsync<IOException>(() => store.SubmitRegistrationAsync(true));
        using var client = new GoogleOnboardingClient(new StubHandler(_ => throw new HttpRequestException("refused")));
        await Assert.ThrowsAsync<IOException>(() => client.RequestAsync("onboarding/firms/lookup", new { }));
    }
}

/// <summary>
/// The onboarding server as the test answers it: proofs and receipts signed with the test's key.
/// </summary>
internal sealed class OnboardingServer(Workspace ws, string registrationId = "REG-G")
{
    /// <summary>
    /// Its SHA-256 hash becomes each proof's credentialHash, so completing registration with a
    /// different secret fails verification.
    /// </summary>
    public const string Secret = "bootstrap-secret-for-tests";
    /// <summary>
    /// Must be assigned before a registration or password-reset confirm request reaches the stub,
    /// because those answers read Store.DeviceCode.
    /// </summary>
    public DeskStore Store { get; set; } = null!;
    /// <summary>
    /// Every request body in arrival order; the confirm branch searches it backwards for the latest
    /// body carrying passwordFingerprint.
    /// </summary>
    public List<JsonElement> Bodies { get; } = [];
    /// <summary>
    /// Each call builds a new client over a stub that records the body, requires POST and answers
    /// by path.
    /// </summary>
    public GoogleOnboardingClient Client() => new(new StubHandler(async request =>
    {
        var body = await StubHandler.Body(request); Bodies.Add(body);
        Assert.Equal(HttpMethod.Post, request.Method);
        // Registration returns an ownerReceipt signed for the owner-registration purpose with the
        // registration ID. Confirm accepts only code 12345678 and signs a reset proof echoing
        // recoveryId, nonce and the latest passwordFingerprint; any other code gets 400 with an
        // error.
        return request.RequestUri!.AbsolutePath switch
        {
            "/legaldesk/api/registrations" => StubHandler.Json(new { data = new { id = registrationId, status = "PENDING", ownerReceipt = ws.Signer.OwnerProof(Store.DeviceCode, Secret, "legaldesk.owner-registration", registrationId) } }),
            "/legaldesk/api/onboarding/google/flows" => StubHandler.Json(new { data = new { flowId = "F1", state = "server-state", authorizationUrl = "https://accounts.example/auth" } }),
            "/legaldesk/api/onboarding/password-reset/start" => StubHandler.Json(new { data = new { recoveryId = "REC-1", expiresAt = DateTimeOffset.UtcNow.AddMinutes(10) } }),
            "/legaldesk/api/onboarding/password-reset/confirm" => body.GetProperty("code").GetString() == "12345678"
                ? StubHandler.Json(new { data = new { proof = ws.Signer.OwnerProof(Store.DeviceCode, Secret, "legaldesk.password-reset", registrationId, extra: new { recoveryId = body.GetProperty("recoveryId").GetString(), nonce = body.GetProperty("nonce").GetString(), passwordFingerprint = Bodies.Last(b => b.TryGetProperty("passwordFingerprint", out _)).GetProperty("passwordFingerprint").GetString() }) } })
                : StubHandler.Json(new { error = "The code is incorrect." }, HttpStatusCode.BadRequest),
            _ => StubHandler.Json(new { error = "Unknown path." }, HttpStatusCode.NotFound)
        };
    }));
    /// <summary>
    /// A firm registered through Google verification, its Primary Owner signed in and licensed.
    /// </summary>
    public async Task<DeskStore> RegisterAsync()
    {
        // Assigned before the client is used, since the stub's answers read this store's device
        // code.
        Store = ws.Open();
        using var client = Client();
        await Store.CompleteGoogleRegistrationAsync(Profiles.Firm(), Workspace.OwnerPassword, Secret, ws.Signer.OwnerProof(Store.DeviceCode, Secret), true, client);
        // The licence starts the day before Today, so it is already active.
        Store.ImportLicenseText(ws.Signer.YearlyLicense(Store.DeviceCode, ws.Today.AddDays(-1)));
        return Store;
    }
}

public sealed class GoogleOwnerTests
{
    [Fact]
    public async Task RegistrationRecordsThePrimaryOwnerAndSignsThemIn()
    {
        using var ws = new Workspace();
        var server = new OnboardingServer(ws) { Store = ws.Open() };
        var store = server.Store;
        using var client = server.Client();
        var proof = ws.Signer.OwnerProof(store.DeviceCode, OnboardingServer.Secret);
        // A profile email that differs from the proof's email is refused. The next call shows a
        // wrong secret failing signature checks as InvalidDataException.
        await Assert.ThrowsAsync<ArgumentException>(() => store.CompleteGoogleRegistrationAsync(Profiles.Firm("someone@example.in"), Workspace.OwnerPassword, OnboardingServer.Secret, proof, true, client));
        await Assert.ThrowsAsync<InvalidDataException>(() => store.CompleteGoogleRegistrationAsync(Profiles.Firm(), Workspace.OwnerPassword, "another secret", proof, true, client));
        // Neither rejected attempt sent a request, so both checks run before any network call.
        Assert.Empty(server.Bodies);
        await store.CompleteGoogleRegistrationAsync(Profiles.Firm(), Workspace.OwnerPassword, OnboardingServer.Secret, proof, true, client);
        // The signed-in username is the proof's email, and PrimaryOwner holds the proof's subject,
        // email and name.
        Assert.Equal("owner@example.in", store.Current!.Username);
        Assert.Equal(new GoogleOwner("google-subject-1", "owner@example.in", "Asha Rao"), store.PrimaryOwner);
        Assert.Equal(("REG-G", "https://203.0.113.10:8443"), (store.Registration.RegistrationId, store.Registration.ServerAddress));
        Assert.Equal("Rao & Associates", store.Firm);
        // A firm that is already registered cannot complete registration again.
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.CompleteGoogleRegistrationAsync(Profiles.Firm(), Workspace.OwnerPassword, OnboardingServer.Secret, proof, true, client));
    }

    [Fact]
    public async Task VerificationFlowSendsThePkceChallenge()
    {
        using var ws = new Workspace();
        var server = new OnboardingServer(ws);
        using var client = server.Client();
        var flow = await client.StartAsync("device-1", "secret", "verifier-text", "http://127.0.0.1:5000/legaldesk-google-callback/");
        Assert.Equal(new GoogleOnboardingClient.Flow("F1", "server-state", "https://accounts.example/auth"), flow);
        var body = Assert.Single(server.Bodies);
        // PKCE S256: the challenge is the base64url text of the SHA-256 digest of the verifier's
        // UTF-8 bytes.
        Assert.Equal(GoogleOnboardingClient.Base64Url(System.Security.Cryptography.SHA256.HashData("verifier-text"u8.ToArray())), body.GetProperty("codeChallenge").GetString());
        // The body holds exactly these fields in this order, so the secret and verifier themselves
        // are never sent.
        Assert.Equal(["device", "firmBootstrapSecret", "redirectUri", "codeChallenge", "codeChallengeMethod"], body.EnumerateObject().Select(p => p.Name));
        // 32 bytes make 44 base64 characters ending in one '='; base64url drops the padding,
        // leaving 43.
        Assert.Equal(43, GoogleOnboardingClient.Base64Url(new byte[32]).Length);
        // A 404 answer's error text becomes the InvalidOperationException message.
        Assert.Equal("Unknown path.", (await Assert.ThrowsAsync<InvalidOperationException>(() => client.RequestAsync("elsewhere", new { }))).Message);
    }

    [Fact]
    public async Task OwnerPasswordRecoveryChangesThePasswordOnce()
    {
        using var ws = new Workspace();
        var server = new OnboardingServer(ws);
        var store = await server.RegisterAsync();
        store.Logout();
        using var client = server.Client();
        // Recovery starts while signed out and returns the server's recovery ID and the owner's
        // email.
        var recovery = await store.BeginOwnerPasswordRecoveryAsync(client);
        Assert.Equal(("REC-1", "owner@example.in"), (recovery.RecoveryId, recovery.Email));
        // A seven-digit code is refused locally with ArgumentException; an eight-digit wrong code
        // reaches the server and fails with InvalidOperationException.
        await Assert.ThrowsAsync<ArgumentException>(() => store.CompleteOwnerPasswordRecoveryAsync(recovery, "1234567", "recovered password", client));
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.CompleteOwnerPasswordRecoveryAsync(recovery, "87654321", "recovered password", client));
        await store.CompleteOwnerPasswordRecoveryAsync(recovery, "12345678", "recovered password", client);
        // After recovery, the old password no longer signs in.
        Assert.Throws<InvalidOperationException>(() => store.Login("owner@example.in", Workspace.OwnerPassword));
        store.Login("owner@example.in", "recovered password");
        store.Logout();
        // Reusing the same recovery is refused, and the password stays as recovered.
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.CompleteOwnerPasswordRecoveryAsync(recovery, "12345678", "another password", client));
        store.Login("owner@example.in", "recovered password");
    }

    [Fact]
    public void RecoveredFirmBlocksBusinessWritesUntilConfirmed()
    {
        using var ws = new Workspace();
        var store = ws.Open();
        // Recovery is initialized from an owner-registration receipt for an earlier registration
        // ID.
        store.InitializeRecoveredFirm(Profiles.Firm(), Workspace.OwnerPassword, OnboardingServer.Secret, "REG-OLD", ws.Signer.OwnerProof(store.DeviceCode, OnboardingServer.Secret, "legaldesk.owner-registration", "REG-OLD"));
        store.ImportLicenseText(ws.Signer.YearlyLicense(store.DeviceCode, ws.Today));
        Assert.True(store.RecoveryPending);
        // While recovery is pending, saves fail with UnauthorizedAccessException even under a
        // valid licence, and cloud archiving is refused.
        Assert.StartsWith("Review the existing firm's backup recovery", Assert.Throws<UnauthorizedAccessException>(() => store.Save("clients", null, Records.Client())).Message);
        Assert.Throws<InvalidOperationException>(() => store.CreateCloudArchive(ws.NewPath("cloud.zip")));
        store.ConfirmRecoveryWithoutRestore();
        Assert.False(store.RecoveryPending);
        Assert.True(store.Save("clients", null, Records.Client()) > 0);
        // A second initialization is refused once the firm exists, even with an empty proof.
        Assert.Throws<InvalidOperationException>(() => store.InitializeRecoveredFirm(Profiles.Firm(), Workspace.OwnerPassword, OnboardingServer.Secret, "REG-OLD", default));
    }
}
