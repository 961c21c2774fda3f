/*
 * Runs Google's desktop OAuth flow and keeps the resulting Drive credentials in
 * DriveSettingsStore. AuthorizeAsync opens the browser with a PKCE request and waits in
 * ReceiveCode for the redirect on a loopback port. It then trades the code for tokens through
 * Token, checks the granted scope and the account identity, and only then saves. AccessTokenAsync
 * later returns the stored access token or refreshes it with the stored refresh token.
 * DisconnectAsync revokes that token and clears the stored credentials; every method reloads
 * settings from the store instead of caching them.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LegalDesk.Core;

namespace LegalDesk.App;

/// <summary>OAuth authorization bound to the verified Primary Owner and backup-only Drive scope.</summary>
public sealed class DriveAuthorization(DriveSettingsStore settings) : IDisposable
{
    public const string DriveScope = "https://www.googleapis.com/auth/drive.appdata";
    /// <summary>
    /// Redirects are not followed, each request is limited to 30 seconds, and buffered response
    /// bodies are capped at 128,000 bytes.
    /// </summary>
    private readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(30), MaxResponseContentBufferSize = 128_000 };

    /// <summary>
    /// A non-success status throws one generic message. The root element is cloned because the
    /// parsed document is disposed when this method returns.
    /// </summary>
    private async Task<JsonElement> Token(Dictionary<string,string> values, CancellationToken cancellation)
    {
        using var response = await http.PostAsync("https://oauth2.googleapis.com/token", new FormUrlEncodedContent(values), cancellation);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Google Drive authorization could not be refreshed or completed. Reconnect Drive; check the Desktop OAuth client, enabled Drive API and Google account policy.");
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellation));
        return document.RootElement.Clone();
    }

    public async Task AuthorizeAsync(GoogleOwner owner, CancellationToken cancellation)
    {
        var config = settings.Load();
        if (config.ClientId.Length == 0) throw new InvalidOperationException("Import the Google Desktop OAuth client JSON first.");
        // The linked source stops the browser wait, the token exchange and the userinfo call on
        // either caller cancellation or after 10 minutes.
        using var authorizationTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        authorizationTimeout.CancelAfter(TimeSpan.FromMinutes(10)); var authorizationCancellation = authorizationTimeout.Token;
        // Port 0 lets the OS choose a free port. The same redirect string is sent again in the
        // token exchange, where it must match exactly.
        using var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
        var redirect = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/legaldesk-drive-callback/";
        // The verifier is 32 random bytes encoded in base64url, which gives 43 characters. The
        // challenge sent below is the SHA-256 of its ASCII bytes (S256).
        var verifier = GoogleOnboardingClient.Base64Url(RandomNumberGenerator.GetBytes(32));
        // ReceiveCode compares this value with each callback and ignores callbacks that do not
        // carry it.
        var state = GoogleOnboardingClient.Base64Url(RandomNumberGenerator.GetBytes(32));
        var query = new Dictionary<string,string>{["client_id"]=config.ClientId,["redirect_uri"]=redirect,["response_type"]="code",["scope"]="openid email "+DriveScope,
            ["state"]=state,["code_challenge"]=GoogleOnboardingClient.Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))),["code_challenge_method"]="S256",["access_type"]="offline",["prompt"]="consent select_account",["login_hint"]=owner.Email};
        Process.Start(new ProcessStartInfo("https://accounts.google.com/o/oauth2/v2/auth?" + string.Join("&", query.Select(pair=>$"{Uri.EscapeDataString(pair.Key)}={Uri.EscapeDataString(pair.Value)}"))){UseShellExecute=true});
        var code = await ReceiveCode(listener, state, authorizationCancellation);
        var tokenValues = new Dictionary<string,string>{["client_id"]=config.ClientId,["code"]=code,["code_verifier"]=verifier,["redirect_uri"]=redirect,["grant_type"]="authorization_code"};
        if (config.ClientSecret.Length > 0) tokenValues["client_secret"] = config.ClientSecret;
        var token = await Token(tokenValues, authorizationCancellation);
        var accessToken = token.GetProperty("access_token").GetString();
        // The scope field is split on spaces and must contain DriveScope. A missing scope field is
        // also rejected, and nothing has been saved at this point.
        if (!token.TryGetProperty("scope", out var scopeProperty) || !scopeProperty.GetString()!.Split(' ').Contains(DriveScope)) throw new InvalidOperationException("Google Drive backup permission was not granted. No backup was uploaded.");
        using var userinfo = new HttpRequestMessage(HttpMethod.Get, "https://openidconnect.googleapis.com/v1/userinfo"); userinfo.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await http.SendAsync(userinfo, authorizationCancellation);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Google could not verify the connected Drive account.");
        using var account = JsonDocument.Parse(await response.Content.ReadAsStringAsync(authorizationCancellation));
        var body = account.RootElement;
        // The account's sub must equal owner.Subject and its email must be verified. Otherwise the
        // method throws before any token is stored.
        if (body.GetProperty("sub").GetString() != owner.Subject || !body.GetProperty("email_verified").GetBoolean()) throw new InvalidOperationException("Use the registered Primary Owner's Google account for Drive backup. No backup was uploaded.");
        var refresh = token.TryGetProperty("refresh_token", out var refreshProperty) ? refreshProperty.GetString() ?? "" : "";
        if (refresh.Length == 0) throw new InvalidOperationException("Google did not grant offline Drive access. Reconnect with consent before enabling scheduled backups.");
        // Expiry is now plus expires_in; for example, 3599 gives just under an hour. The stored
        // email comes from userinfo, falling back to owner.Email.
        settings.Save(config with { AccessToken=accessToken!, RefreshToken=refresh, ExpiresAt=DateTimeOffset.UtcNow.AddSeconds(token.GetProperty("expires_in").GetInt32()), Subject=owner.Subject, Email=body.GetProperty("email").GetString() ?? owner.Email });
    }

    public async Task<string> AccessTokenAsync(bool forceRefresh, CancellationToken cancellation)
    {
        var config = settings.Load();
        if (config.RefreshToken.Length == 0) throw new InvalidOperationException("Connect the Primary Owner's Google Drive first.");
        // The cached token is used only if it expires more than a minute from now. For example,
        // with ExpiresAt at 10:00:30 and the time now 09:59:45, the check compares 10:00:30 >
        // 10:00:45, which is false, so the token is refreshed.
        if (!forceRefresh && config.ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(1) && config.AccessToken.Length > 0) return config.AccessToken;
        var values = new Dictionary<string,string>{["client_id"]=config.ClientId,["refresh_token"]=config.RefreshToken,["grant_type"]="refresh_token"};
        if (config.ClientSecret.Length > 0) values["client_secret"]=config.ClientSecret;
        var token = await Token(values, cancellation);
        var access = token.GetProperty("access_token").GetString()!;
        // Settings are reloaded so that only the access token and expiry are overwritten. The
        // stored refresh token stays as it was.
        settings.Save(settings.Load() with { AccessToken=access, ExpiresAt=DateTimeOffset.UtcNow.AddSeconds(token.GetProperty("expires_in").GetInt32()) });
        return access;
    }
    public async Task DisconnectAsync(CancellationToken cancellation)
    {
        var config = settings.Load(); var revoked = false;
        // The finally block clears the local credentials and sets Enabled to false even when
        // revocation fails, throws or is cancelled.
        try { if (config.RefreshToken.Length > 0) { using var response = await http.PostAsync("https://oauth2.googleapis.com/revoke", new FormUrlEncodedContent([new("token", config.RefreshToken)]), cancellation); revoked = response.IsSuccessStatusCode; } }
        finally { settings.Save(config with { AccessToken="", RefreshToken="", ExpiresAt=default, Subject="", Email="", Enabled=false }); }
        // This throws only when a refresh token existed and Google did not return a success
        // status. An exception from the revoke call itself propagates after the local clearing.
        if (!revoked && config.RefreshToken.Length > 0) throw new IOException("Drive was disconnected locally, but Google revocation could not be confirmed. Remove LegalDesk access in your Google account permissions when online.");
    }
    /// <summary>
    /// Accepts loopback connections one at a time until a request arrives with a matching state.
    /// Malformed or mismatched requests get a 400 and the loop keeps waiting.
    /// </summary>
    private static async Task<string> ReceiveCode(TcpListener listener, string state, CancellationToken cancellation)
    {
        while (true) {
            using var client = await listener.AcceptTcpClientAsync(cancellation);
            await using var stream = client.GetStream();
            using var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation); readTimeout.CancelAfter(TimeSpan.FromSeconds(5));
            // Reads one byte at a time until a blank line ends the headers, up to 8192 bytes. Each
            // connection gets 5 seconds; a timeout that is not caller cancellation drops only that
            // client.
            var raw = new List<byte>(); var one=new byte[1]; try { while (raw.Count < 8192) { if (await stream.ReadAsync(one.AsMemory(), readTimeout.Token)==0) break; raw.Add(one[0]); if (raw.Count>=4 && raw[^4]==13 && raw[^3]==10 && raw[^2]==13 && raw[^1]==10) break; } } catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { continue; }
            // Only the request line is used, split into method, target and HTTP version.
            var request = Encoding.ASCII.GetString(raw.ToArray()).Split("\r\n")[0].Split(' ');
            string? result=null; string? error=null; var ok=false;
            // The target is prefixed with the loopback host to build an absolute URI, and its path
            // must equal the callback path exactly.
            if (request.Length==3 && request[0]=="GET" && Uri.TryCreate("http://127.0.0.1"+request[1], UriKind.Absolute, out var uri) && uri.AbsolutePath == "/legaldesk-drive-callback/") {
                var query = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries).Select(item=>item.Split('=',2)).Where(item=>item.Length==2).ToArray();
                // State must appear exactly once and match after unescaping, so a duplicated state
                // is rejected. Code is taken only if it also appears exactly once, and any error
                // parameter marks the attempt as declined.
                if (query.Count(item=>item[0]=="state")==1 && Uri.UnescapeDataString(query.Single(item=>item[0]=="state")[1]) == state) { ok=true; result= query.Count(item=>item[0]=="code")==1 ? Uri.UnescapeDataString(query.Single(item=>item[0]=="code")[1]) : null; error= query.Any(item=>item[0]=="error") ? "Google Drive authorization was declined. Local records are unchanged." : null; }
            }
            var body = Encoding.UTF8.GetBytes(ok ? "Return to LegalDesk to finish Drive setup." : "Invalid Drive authorization response. Return to LegalDesk and retry.");
            // Content-Length is the UTF-8 byte count of the body, and the connection is closed
            // after this single response.
            var headers = Encoding.ASCII.GetBytes($"HTTP/1.1 {(ok?"200 OK":"400 Bad Request")}\r\nContent-Type: text/plain; charset=utf-8\r\nCache-Control: no-store\r\nContent-Security-Policy: default-src 'none'\r\nConnection: close\r\nContent-Length: {body.Length}\r\n\r\n");
            await stream.WriteAsync(headers, cancellation); await stream.WriteAsync(body, cancellation);
            // Only a callback with valid state ends the loop. It throws for a declined or
            // code-less response and otherwise returns the code.
            if (ok) { if(error!=null) throw new InvalidOperationException(error); if(string.IsNullOrEmpty(result)) throw new InvalidOperationException("Google did not return a Drive authorization code."); return result;}
        }
    }
    /// <summary>
    /// Disposes the shared HttpClient, after which no method of this instance can make requests.
    /// </summary>
    public void Dispose()=>http.Dispose();
}
