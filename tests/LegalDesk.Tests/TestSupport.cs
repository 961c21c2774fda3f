/*
 * Test fixtures: a signing key made per run, a temporary workspace that opens stores against it
 * with a settable clock, canned client, case and firm data, and an in-process HTTP handler.
 * Workspace.Open passes Signer.PublicPem and a closure over Today into DeskStore, so whatever
 * TestSigner signs verifies in those stores, and assigning Today moves their clock. The workspace
 * tracks each store it opens and disposes them before deleting its folder.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LegalDesk.Core;

namespace LegalDesk.Tests;

/// <summary>
/// A key pair made by the test run itself. Licensed behaviour is reached only through DeskStore's
/// internal constructor with this public key; the embedded key has no signing half anywhere.
/// </summary>
internal sealed class TestSigner
{
    /// <summary>
    /// A fresh P-256 key per signer, so each Workspace signs with its own key.
    /// </summary>
    private readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public string PublicPem => key.ExportSubjectPublicKeyInfoPem();
    /// <summary>
    /// Signs the exact UTF-8 JSON bytes with ECDSA over SHA-256 and base64-encodes payload and
    /// signature separately, so a verifier checks the decoded bytes before parsing them.
    /// </summary>
    public string Envelope(object payload)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        return JsonSerializer.Serialize(new { payload = Convert.ToBase64String(bytes), signature = Convert.ToBase64String(key.SignData(bytes, HashAlgorithmName.SHA256)) });
    }
    /// <summary>
    /// Expires one year after start, with kind null as the yearly marker.
    /// </summary>
    public string YearlyLicense(string device, DateOnly starts, string firm = "Test Chambers") =>
        Envelope(new { id = Guid.NewGuid().ToString("N"), firm, device, starts = starts.ToString("yyyy-MM-dd"), expires = starts.AddYears(1).ToString("yyyy-MM-dd"), kind = (string?)null });
    /// <summary>
    /// Expires 30 days after start.
    /// </summary>
    public string Trial(string device, DateOnly starts, string kind = "trial") =>
        Envelope(new { id = Guid.NewGuid().ToString("N"), firm = "Test Chambers", device, starts = starts.ToString("yyyy-MM-dd"), expires = starts.AddDays(30).ToString("yyyy-MM-dd"), kind });
    /// <summary>
    /// A signed owner proof or receipt in the shape VerifyGoogleOwner reads.
    /// </summary>
    public JsonElement OwnerProof(string device, string secret, string purpose = "legaldesk.google-owner", string? registrationId = null, string email = "owner@example.in", object? extra = null)
    {
        // Timestamps are Unix milliseconds: issued one second ago, expiring ten minutes from now.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // credentialHash is the lowercase hex SHA-256 of the secret's UTF-8 bytes.
        var fields = new Dictionary<string, object?> { ["purpose"] = purpose, ["device"] = device, ["credentialHash"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secret))).ToLowerInvariant(),
            ["issuedAt"] = now - 1000, ["expiresAt"] = now + 600000, ["subject"] = "google-subject-1", ["email"] = email, ["name"] = "Asha Rao", ["registrationId"] = registrationId };
        // Extra properties are added, or replace defaults of the same name, as JSON elements.
        if (extra is not null) foreach (var property in JsonSerializer.SerializeToElement(extra).EnumerateObject()) fields[property.Name] = property.Value;
        // Clone keeps the element valid after its parsed document is released.
        return JsonDocument.Parse(Envelope(fields)).RootElement.Clone();
    }
}

/// <summary>
/// A throwaway folder holding the data folder and its .licensing, .office and .cloud siblings,
/// removed on dispose.
/// </summary>
internal sealed class Workspace : IDisposable
{
    public const string OwnerPassword = "owner password 1";
    /// <summary>
    /// The data folder sits inside a unique temporary parent; File, NewPath and Dispose work in
    /// that parent.
    /// </summary>
    public string Data { get; } = Path.Combine(Path.GetTempPath(), "legaldesk-test-" + Guid.NewGuid().ToString("N"), "data");
    public TestSigner Signer { get; } = new();
    public DateOnly Today { get; set; } = new(2026, 6, 1);
    private readonly List<IDisposable> opened = [];

    public DeskStore Open(Func<HttpMessageHandler>? registration = null, DatabaseOptions? options = null, string device = "test-device")
    {
        // The clock lambda reads Today on each call, so changing Today later affects stores
        // already open.
        var store = new DeskStore(Data, device, Signer.PublicPem, () => Today, registration, options);
        opened.Add(store);
        return store;
    }
    /// <summary>
    /// A set-up firm, signed in as its owner, with a yearly licence that the test signed.
    /// </summary>
    public DeskStore Licensed(Func<HttpMessageHandler>? registration = null, DatabaseOptions? options = null)
    {
        var store = Open(registration, options);
        store.Setup("Test Chambers", "owner", OwnerPassword);
        store.Login("owner", OwnerPassword);
        // The licence starts ten days back, so it is active on Today.
        store.ImportLicenseText(Signer.YearlyLicense(store.DeviceCode, Today.AddDays(-10)));
        return store;
    }
    public string File(string name, string text = "content")
    {
        var path = Path.Combine(Path.GetDirectoryName(Data)!, "files", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, text);
        return path;
    }
    public string NewPath(string name) { Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(Data)!, "out")); return Path.Combine(Path.GetDirectoryName(Data)!, "out", name); }
    public void Dispose()
    {
        foreach (var item in opened) item.Dispose();
        // Pooled SQLite connections can keep database files open, which would block the folder
        // deletion below.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // Deletion failures are swallowed so cleanup cannot fail a test.
        try { Directory.Delete(Path.GetDirectoryName(Data)!, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

internal static class Records
{
    public static Dictionary<string, string> Client(string name = "Meera Iyer") => new() { ["name"] = name, ["phone"] = "9876543210", ["email"] = "meera@example.in" };
    /// <summary>
    /// An empty number lets the store assign the next case number.
    /// </summary>
    public static Dictionary<string, string> Case(long clientId, string number = "") => new() { ["number"] = number, ["title"] = "Iyer v. State", ["client_id"] = clientId.ToString(), ["status"] = "Open" };
}

/// <summary>
/// Answers HTTP requests in-process, so no test reaches a real server.
/// </summary>
internal sealed class StubHandler(Func<HttpRequestMessage, Task<HttpResponseMessage>> answer) : HttpMessageHandler
{
    public List<string> Paths { get; } = [];
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Each request is recorded before answering, so requests whose answer throws are still
        // listed.
        Paths.Add(request.Method + " " + request.RequestUri!.PathAndQuery);
        return answer(request);
    }
    public static HttpResponseMessage Json(object body, System.Net.HttpStatusCode status = System.Net.HttpStatusCode.OK) =>
        new(status) { Content = System.Net.Http.Json.JsonContent.Create(body) };
    /// <summary>
    /// Parses the request content as JSON and clones the root so it outlives its document.
    /// </summary>
    public static async Task<JsonElement> Body(HttpRequestMessage request) => JsonDocument.Parse(await request.Content!.ReadAsStringAsync()).RootElement.Clone();
}

internal static class Profiles
{
    public static FirmProfile Firm(string email = "owner@example.in") => new("Rao & Associates", "Asha Rao", email, "+91 80 1234 5678", "12 MG Road, Bengaluru", "Bengaluru", "Karnataka", "560001", "IN", ["Civil", "Property"]);
}
