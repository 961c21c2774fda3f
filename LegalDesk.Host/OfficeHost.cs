/*
 * Runs an HTTPS endpoint on a private IPv4 office address so other machines on the firm's network
 * can sign in and work against one shared DeskStore. StartAsync checks the address, then
 * StartInternal creates or reloads a self-signed certificate, configures Kestrel and maps the
 * login, logout, RPC, document, export and backup routes. Every request first passes middleware
 * that refuses disallowed networks and turns exceptions into JSON error bodies. Signed-in routes
 * go through the local Operate helper, which holds one semaphore, checks the bearer token against
 * in-memory session hashes, and runs store work through the dispatch callback with the caller
 * temporarily installed as the store's current user.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Data.Common;
using System.Text;
using System.Text.Json;
using LegalDesk.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace LegalDesk.Host;
/// <summary>
/// Owns a running web application plus the pairing data a client needs to reach it. Instances are
/// created only by StartInternal, and disposal stops the server.
/// </summary>
public sealed class OfficeHost : IAsyncDisposable
{
    private readonly WebApplication app;
    /// <summary>
    /// Holds the listening URL, the SHA-256 hash of the host certificate and the store's firm,
    /// captured once at start-up.
    /// </summary>
    public OfficePairing Pairing { get; }

    private OfficeHost(WebApplication app, OfficePairing pairing)
    {
        this.app = app;
        Pairing = pairing;
    }

    public static bool IsPrivate(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        var bytes = address.GetAddressBytes();
        if (bytes.Length != 4) return false;
        return bytes[0] == 10 || (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
            || (bytes[0] == 192 && bytes[1] == 168);
    }

    /// <summary>
    /// Public entry point. It checks the inputs and always listens on port 5443. A prefix length
    /// outside 8 to 30, an unparsable address or a non-private address throws ArgumentException
    /// before any file or socket is touched.
    /// </summary>
    public static async Task<OfficeHost> StartAsync(DeskStore store, string address, int prefixLength,
        Func<Func<object?>, Task<object?>> dispatch, CancellationToken cancellation = default)
    {
        if (!IPAddress.TryParse(address, out var ip) || !IsPrivate(ip) ||
            prefixLength < 8 || prefixLength > 30)
            throw new ArgumentException("Select this computer's private IPv4 office address and subnet.");
        return await StartInternal(store, ip, prefixLength, 5443, dispatch, cancellation);
    }

    /// <summary>
    /// Keeps its certificate and password beside the store's data directory and reuses them across
    /// restarts. Each route closure shares the session, throttle and gate state declared below.
    /// </summary>
    internal static async Task<OfficeHost> StartInternal(DeskStore store, IPAddress ip,
        int prefixLength, int port, Func<Func<object?>, Task<object?>> dispatch,
        CancellationToken cancellation = default)
    {
        var directory = store.DataDirectory + ".office"; Directory.CreateDirectory(directory);
        var certificatePath = Path.Combine(directory, "host.pfx");
        var passwordPath = Path.Combine(directory, "password.txt");
        // The stored password is reused only when both files exist. Otherwise 32 fresh random
        // bytes become a 44-character Base64 password, and the block below writes a new
        // certificate protected by that password.
        var raw = File.Exists(certificatePath) && File.Exists(passwordPath)
            ? File.ReadAllText(passwordPath)
            : Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        if (!File.Exists(certificatePath) || !File.Exists(passwordPath))
        {
            // The subject alternative name is taken from the address given on the run that
            // generates the certificate. Later runs reuse the saved certificate whatever address
            // they are given.
            using var authority = RSA.Create(2048);
            var request = new CertificateRequest("CN=GalraNo LegalDesk Office Host", authority,
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var alternativeNames = new SubjectAlternativeNameBuilder(); alternativeNames.AddIpAddress(ip);
            request.CertificateExtensions.Add(alternativeNames.Build(false));
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(
                X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
            // Backdating the start by one day keeps the certificate valid even if a client's clock
            // runs slightly behind. The certificate expires three years after creation.
            using var generated = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1),
                DateTimeOffset.UtcNow.AddYears(3));
            File.WriteAllBytes(certificatePath, generated.Export(X509ContentType.Pfx, raw));
            File.WriteAllText(passwordPath, raw);
        }
        var certificate = X509CertificateLoader.LoadPkcs12FromFile(certificatePath, raw,
            X509KeyStorageFlags.DefaultKeySet);
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        { Args = [], ApplicationName = typeof(OfficeHost).Assembly.FullName });
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(options =>
        {
            // Caps every request body at 256 KB. Only the document upload route raises this limit,
            // per request, to 110 MB.
            options.Limits.MaxRequestBodySize = 256 * 1024;
            options.Listen(ip, port, listen =>
            {
                listen.Protocols = HttpProtocols.Http1;
                listen.UseHttps(certificate);
            });
        });
        builder.Services.Configure<Microsoft.AspNetCore.Http.Features.FormOptions>(options =>
            options.MultipartBodyLengthLimit = 110 * 1024 * 1024);
        var app = builder.Build();
        // Authentication is intentionally keyed by bearer-token hash. Hash each candidate before
        // dictionary lookup to avoid string-equality timing behaviour.
        var sessions = new Dictionary<string, (Session Actor, DateTime ExpiresAt, string Revision)>();
        // Counts failed logins per remote address and lowercased, trimmed username. Each entry
        // carries the time after which it is discarded.
        var throttle = new Dictionary<string, (int Attempts, DateTime ResetAt)>();
        // This single permit serialises all session and throttle dictionary access and every store
        // call made through Operate. Because of it, the plain Dictionary instances need no further
        // locking.
        var gate = new SemaphoreSlim(1, 1);
        // The token check runs on every call, so a session removed by logout, or past its 12-hour
        // expiry, fails on its next request. Sessions are never extended by use.
        async Task<object?> Operate(HttpContext http, Func<object?> action, bool authenticated = true)
        {
            await gate.WaitAsync(http.RequestAborted);
            try
            {
                Session? actor = null; string? revision = null;
                if (authenticated)
                {
                    var header = http.Request.Headers.Authorization.ToString();
                    if (!header.StartsWith("Bearer ", StringComparison.Ordinal))
                        throw new UnauthorizedAccessException("Sign in to the office host.");
                    // Skips the seven-character "Bearer " prefix and hashes the rest. Only hashes
                    // are stored, so the raw token is never kept after login.
                    var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(header[7..])));
                    if (!sessions.TryGetValue(hash, out var remembered) || remembered.ExpiresAt <= DateTime.UtcNow)
                        throw new UnauthorizedAccessException("Office session expired. Sign in again.");
                    actor = remembered.Actor; revision = remembered.Revision;
                }
                // A DeskStore has one current-user slot. Apply the authenticated office user only
                // inside the serialized store boundary, then restore the staff member's own session.
                return await dispatch(() =>
                {
                    // The staff member's own session is saved here and put back in the finally,
                    // even when the checks or the action throw.
                    var staff = store.Current;
                    store.ResumeSession(actor, UserAccessKind.Local);
                    try
                    {
                        var access = http.Connection.RemoteIpAddress is { } remote
                            ? store.NetworkPolicy.Classify(remote, ip, prefixLength) : null;
                        // The network is classified again on every call. A signed-in user is
                        // refused if their access kind is no longer allowed or their password
                        // revision differs from the one captured at login. A password reset
                        // therefore ends existing office sessions.
                        if (access is null || (actor is not null &&
                            (!store.CanAccess(actor.Id, access.Value) || store.PasswordRevision(actor.Id) != revision)))
                            throw new UnauthorizedAccessException("Your account, password or network access changed. Sign in again.");
                        store.ResumeSession(actor, access.Value);
                        return action();
                    }
                    finally { store.ResumeSession(staff, UserAccessKind.Local); }
                });
            }
            finally { gate.Release(); }
        }
        app.Use(async (http, next) =>
        {
            http.Response.Headers.CacheControl = "no-store";
            http.Response.Headers.XContentTypeOptions = "nosniff";
            try
            {
                // The network policy is read through dispatch on each request, so a changed policy
                // applies without restarting the host.
                var policy = (WorkspaceAccessPolicy)await dispatch(() => store.NetworkPolicy)!;
                if (http.Connection.RemoteIpAddress is not { } remote ||
                    policy.Classify(remote, ip, prefixLength) is null)
                { http.Response.StatusCode = StatusCodes.Status403Forbidden;
                  await http.Response.WriteAsJsonAsync(new { error = "This network is not allowed by the firm's access settings." }); return; }
                await next();
            }
            catch (Exception exception)
            {
                // Endpoint actions must never write a body directly and then allow exception-handling
                // middleware to try a second response. Centralising the write keeps responses atomic.
                http.Response.StatusCode = exception is UnauthorizedAccessException ? StatusCodes.Status403Forbidden
                    : exception is ArgumentException or InvalidDataException ? StatusCodes.Status400BadRequest
                    : exception is DbException ? StatusCodes.Status409Conflict
                    : StatusCodes.Status500InternalServerError;
                // Only messages from the exception types listed here reach the client. Others get
                // a generic text, so internal exception details are not sent back.
                string message = exception is UnauthorizedAccessException or ArgumentException or
                    InvalidDataException or InvalidOperationException ? exception.Message
                    : "Office-host operation failed. Check the host and try again.";
                await http.Response.WriteAsJsonAsync(new { error = message });
            }
        });

        // Signs a user in and returns a new bearer token. The throttle, cleanup and session insert
        // all happen while the gate is held.
        app.MapPost("/session", async (HttpContext http) =>
        {
            if (await http.Request.ReadFromJsonAsync<LoginRequest>() is not { } input)
                throw new ArgumentException("Login required.");
            if (string.IsNullOrWhiteSpace(input.Username) || input.Username.Length > 10000 ||
                input.Password is null || input.Password.Length > 256)
                throw new ArgumentException("Enter a valid username and password.");
            // The throttle key combines the caller's address with the normalised username.
            // Failures against one account from one machine do not block other accounts or other
            // machines.
            var source = http.Connection.RemoteIpAddress + "|" + input.Username.Trim().ToLowerInvariant();
            await gate.WaitAsync(http.RequestAborted);
            try
            {
                // Purges expired sessions and throttle entries before the capacity checks, so only
                // live entries count towards the limits of 1000 and 2000.
                foreach (var key in sessions.Where(p => p.Value.ExpiresAt <= DateTime.UtcNow).Select(p => p.Key).ToArray())
                    sessions.Remove(key);
                foreach (var key in throttle.Where(p => p.Value.ResetAt <= DateTime.UtcNow).Select(p => p.Key).ToArray())
                    throttle.Remove(key);
                if (sessions.Count >= 1000 || throttle.Count >= 2000) throw new InvalidOperationException("Office host is busy. Retry later.");
                var attempts = throttle.GetValueOrDefault(source);
                // Blocks the fifth and later attempts. Each failure resets the window to five
                // minutes from that failure, so with five failures at 10:00 the next try succeeds
                // only after 10:05.
                if (attempts.Attempts >= 5 && attempts.ResetAt > DateTime.UtcNow)
                    throw new UnauthorizedAccessException("Too many login attempts. Wait five minutes.");
                try
                {
                    var session = ((Session Actor, string Revision))(await dispatch(() => {
                        // Login goes through the store, which changes its current user, so the
                        // staff session is restored in the finally. The office user is installed
                        // later, per request, by Operate.
                        var staff = store.Current; try {
                        var access = http.Connection.RemoteIpAddress is { } remote
                            ? store.NetworkPolicy.Classify(remote, ip, prefixLength) : null;
                        if (access is null) throw new UnauthorizedAccessException("This network is no longer allowed.");
                        var actor = store.LoginForAccess(input.Username, input.Password, access.Value);
                        return (actor, Revision: store.PasswordRevision(actor.Id));
                        } finally { store.ResumeSession(staff, UserAccessKind.Local); } }))!;
                    throttle.Remove(source);
                    // 32 random bytes become an unpadded URL-safe Base64 token of 43 characters.
                    // It is returned once, and only its SHA-256 hash is kept as the session key.
                    var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=')
                        .Replace('+', '-').Replace('/', '_');
                    sessions[Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)))] =
                        (session.Actor, DateTime.UtcNow.AddHours(12), session.Revision);
                    return Results.Json(new { session = session.Actor, token });
                }
                catch (InvalidOperationException)
                {
                    // An InvalidOperationException from the dispatched login counts as a failed
                    // attempt and is reported as a wrong username or password. Other exceptions
                    // pass through without counting.
                    throttle[source] = (attempts.Attempts + 1, DateTime.UtcNow.AddMinutes(5));
                    throw new UnauthorizedAccessException("Username or password is incorrect.");
                }
            }
            finally { gate.Release(); }
        });
        app.MapPost("/logout", async (HttpContext http) =>
        {
            // Operate first validates the token, throwing if it is missing or invalid, and runs
            // the store logout under that user. The gate is then taken again to drop the session
            // hash, because Operate has already released it.
            await Operate(http, () => { store.Logout(); return true; }); var value = http.Request.Headers.Authorization.ToString();
            await gate.WaitAsync();
            try { sessions.Remove(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value[7..])))); }
            finally { gate.Release(); }
            return Results.Ok();
        });

        app.MapPost("/rpc", async (HttpContext http) =>
        {
            if (await http.Request.ReadFromJsonAsync<RpcRequest>() is not { } request) throw new ArgumentException("Missing operation.");
            // Execute runs inside Operate, so every RPC operation sees the caller as the store's
            // current user.
            var value = await Operate(http, () => Execute(store, request));
            return Results.Json(new { value });
        });
        app.MapGet("/documents/{id:long}", async (HttpContext http, long id) =>
        {
            // The store resolves the path under the caller's session. The file is sent as a
            // generic binary stream.
            var path = (string)(await Operate(http, () => store.DocumentPath(id)))!;
            return Results.File(path, "application/octet-stream");
        });
        app.MapPost("/documents", async (HttpContext http) =>
        {
            var feature = http.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
            // Raises the body limit for this request only, when the server still allows it to
            // change.
            if (feature is { IsReadOnly: false }) feature.MaxRequestBodySize = 110 * 1024 * 1024;
            // Validate authority before buffering a multipart body into server memory.
            await Operate(http, () => { store.ValidateDocumentImport(); return true; });
            var form = await http.Request.ReadFormAsync();
            // The size check below is 10 MB lower than the 110 MB transport limit, so a file of
            // 100.5 MB is refused with a clear message.
            var file = form.Files.GetFile("document") ?? throw new ArgumentException("Select a document.");
            if (file.Length > 100 * 1024 * 1024) throw new ArgumentException("Document must be at most 100 MB.");
            if (!long.TryParse(form["caseId"], out var caseId)) throw new ArgumentException("Select a case.");
            // Rejects any name that carries directory parts on this platform. The extra checks
            // also refuse colons and backslashes everywhere, so the staged path stays inside the
            // staging directory.
            var name = Path.GetFileName(file.FileName);
            if (name.Length == 0 || name != file.FileName || name.Contains(':') || name.Contains('\\'))
                throw new ArgumentException("Invalid document filename.");
            // The cases listing is run only for its checks; its result is discarded.
            await Operate(http, () => { store.List("cases"); return true; });
            // A fresh directory keeps the original file name without clashing with other uploads.
            // The finally removes the file, then the now-empty directory.
            var staging = Path.Combine(Path.GetTempPath(), "LegalDesk-upload-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            var source = Path.Combine(staging, name);
            try
            {
                await using (var output = File.Create(source)) await file.CopyToAsync(output);
                // The import runs as a separate Operate call, so the token and network are checked
                // again after the upload has been written to disk.
                var id = (long)(await Operate(http, () => store.ImportDocument(caseId, source)))!;
                return Results.Json(new { value = id });
            }
            finally { if (File.Exists(source)) File.Delete(source); Directory.Delete(staging); }
        });
        app.MapGet("/export/{module}", async (HttpContext http, string module) =>
        {
            var file = Path.Combine(Path.GetTempPath(), "LegalDesk-export-" + Guid.NewGuid().ToString("N") + ".csv");
            // The whole CSV is read into memory so the temp file can be deleted before the
            // response is sent. A refused or failed export is cleaned up the same way.
            try { await Operate(http, () => { store.ExportCsv(module, file); return true; }); return Results.File(await File.ReadAllBytesAsync(file), "text/csv"); }
            finally { if (File.Exists(file)) File.Delete(file); }
        });
        // Like the GET export, but limited to the record ids posted as a JSON array. A null body
        // is refused with a 400 error.
        app.MapPost("/export/{module}", async (HttpContext http, string module) =>
        {
            var ids = await http.Request.ReadFromJsonAsync<long[]>(http.RequestAborted)
                ?? throw new ArgumentException("Choose records to export.");
            var file = Path.Combine(Path.GetTempPath(), "LegalDesk-export-" + Guid.NewGuid().ToString("N") + ".csv");
            try
            {
                await Operate(http, () => { store.ExportCsv(module, file, ids); return true; });
                return Results.File(await File.ReadAllBytesAsync(file, http.RequestAborted), "text/csv");
            }
            finally { if (File.Exists(file)) File.Delete(file); }
        });
        app.MapGet("/backup", async (HttpContext http) =>
        {
            var file = Path.Combine(Path.GetTempPath(), "LegalDesk-backup-" + Guid.NewGuid().ToString("N") + ".zip");
            // A backup that fails after part of the archive was written leaves nothing behind.
            try { await Operate(http, () => { store.Backup(file); return true; }); }
            catch { if (File.Exists(file)) File.Delete(file); throw; }
            // The archive is streamed rather than buffered, and the finally deletes it once
            // streaming ends or is cancelled.
            return Results.Stream(async output =>
            { try { await using var input = File.OpenRead(file); await input.CopyToAsync(output, http.RequestAborted); } finally { File.Delete(file); } }, "application/zip");
        });
        await app.StartAsync(cancellation);
        // Exactly one endpoint was configured through Listen, so Single yields that address as the
        // pairing URL.
        var url = app.Urls.Single();
        return new OfficeHost(app, new OfficePairing(url, certificate.GetCertHashString(HashAlgorithmName.SHA256), store.Firm));
    }

    private sealed record LoginRequest(string Username, string Password);
    private sealed record RpcRequest(string Operation, JsonElement Arguments);

    /// <summary>
    /// Maps an operation name to one store call. S turns a JSON null into an empty string. A
    /// missing argument makes GetProperty throw KeyNotFoundException, which the middleware reports
    /// as a generic 500 error.
    /// </summary>
    private static object? Execute(DeskStore store, RpcRequest request)
    {
        var a = request.Arguments;
        string S(string key) => a.GetProperty(key).GetString() ?? "";
        long L(string key) => a.GetProperty(key).GetInt64();
        switch (request.Operation)
        {
            case "directory.assignees": return store.AssigneeNames();
            case "firm": return store.Firm;
            case "profile": return store.Profile;
            case "license": return store.LicenseState;
            case "device": return store.DeviceCode;
            case "registration": return store.Registration;
            case "list": return store.List(S("module"));
            case "users": return store.Users();
            case "audit": return store.AuditLog();
            case "dashboard": return store.Dashboard();
            case "documents": return store.Documents();
            case "reminders": return store.Reminders();
            case "save":
                {
                    var values = JsonSerializer.Deserialize<Dictionary<string, string>>(a.GetProperty("values"))!;
                    // An id of null creates a record. Any other id is an update and must carry the
                    // "_version" value the client last read, so stale edits can be detected.
                    if (a.GetProperty("id").ValueKind != JsonValueKind.Null && !values.ContainsKey("_version"))
                        throw new ArgumentException("Refresh the record before updating it; a record version is required.");
                    return store.Save(S("module"), a.GetProperty("id").ValueKind == JsonValueKind.Null ? null : L("id"), values);
                }
            case "inquiry.convert": return store.ConvertInquiry(
                L("inquiryId"), L("expectedVersion"), a.GetProperty("acknowledgeDuplicates").GetBoolean());
            case "profile.save":
                store.SaveProfile(JsonSerializer.Deserialize<FirmProfile>(a.GetProperty("profile"),
                    new JsonSerializerOptions(JsonSerializerDefaults.Web))!);
                return true;
            case "firm.save": store.SetFirm(S("name")); return true;
            // The permissions map is optional. When it is absent, null is passed to AddUser.
            case "user.add": store.AddUser(S("username"), S("password"),
                (LocalRole)a.GetProperty("role").GetInt32(),
                a.TryGetProperty("permissions", out var part) ? JsonSerializer.Deserialize<Dictionary<string, ModuleAccess>>(part) : null); return true;
            // A null userId is passed through as null rather than rejected.
            case "module.access": return store.GetModuleAccess(a.GetProperty("userId").ValueKind == JsonValueKind.Null ? null : L("userId"));
            case "module.access.save": store.SetModuleAccess(L("id"),
                JsonSerializer.Deserialize<Dictionary<string, ModuleAccess>>(a.GetProperty("permissions"))!); return true;
            case "user.disable": store.DisableUser(L("id")); return true;
            case "user.password": store.ResetPassword(L("id"), S("password")); return true;
            case "user.access": return store.GetUserAccess(L("id"));
            case "user.permissions": store.SetUserPermissions(L("id"),
                (LocalRole)a.GetProperty("role").GetInt32(), a.GetProperty("active").GetBoolean(),
                JsonSerializer.Deserialize<UserAccess>(a.GetProperty("access"), new JsonSerializerOptions(JsonSerializerDefaults.Web))!); return true;
            default: throw new ArgumentException("Unsupported office-host operation.");
        }
    }

    /// <summary>
    /// Stops the server before disposing it, so requests in flight are given the chance to finish
    /// first.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await app.StopAsync().ConfigureAwait(false);
        await app.DisposeAsync().ConfigureAwait(false);
    }
}
