/*
 * Runs a browser-based Google sign-in for this device and returns the server's proof together with
 * a per-user bootstrap secret. Clicking the verify button reads or creates the DPAPI-protected
 * secret, then VerifyAsync opens a loopback listener, starts a flow with the onboarding client,
 * launches the browser and waits for the callback request. Once a request passes the checks, it
 * redeems the code and stores the result in Proof before the dialog closes with true. Every
 * attempt shares the window's lifetime token and client, and closing the window cancels the token
 * and disposes the client.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using LegalDesk.Core;

namespace LegalDesk.App;

public sealed class GoogleVerificationWindow : Window
{
    /// <summary>
    /// Closing the window cancels it, which stops any pending listener or network call. It has no
    /// timer of its own, so a dialog left open still lets the next attempt run.
    /// </summary>
    readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// One client serves every attempt made from this window and is disposed in the Closed handler.
    /// </summary>
    readonly GoogleOnboardingClient client = new();
    /// <summary>
    /// Holds the redeemed proof only after a successful attempt, and the default element otherwise.
    /// </summary>
    public JsonElement Proof { get; private set; }
    public string Secret { get; private set; } = "";
    public GoogleVerificationWindow(string device, string directory, bool allowExisting = false)
    {
        // Register does its work only once, so every window can call it to get F1 help.
        HelpService.Register();
        SetResourceReference(StyleProperty, typeof(Window));
        Title = "Verify Google account • NextGen LegalDesk"; Width = 740; Height = 850; MinWidth = 600; MinHeight = 650; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        DialogLayout.FitContent(this);
        var panel = new StackPanel { Margin = new Thickness(24) }; Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        panel.Children.Add(Branding.Banner(360));
        panel.Children.Add(new TextBlock { Text = "1. Verify your Google account", FontSize = 27, FontWeight = FontWeights.Bold });
        panel.Children.Add(new TextBlock { Text = "The verified account becomes this firm's Primary Owner and Administrator, and its primary communication address. Google opens in your browser. LegalDesk never asks for your Gmail password or mailbox access.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 12) });
        panel.Children.Add(new TextBlock { Text = "Internet is required for registration and renewal. Firm records and documents stay on your own host; paid local sign-in works offline until the yearly license expires.", TextWrapping = TextWrapping.Wrap });
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 12) }; panel.Children.Add(status);
        var verify = new Button { Content = "Continue with Google", HorizontalAlignment = HorizontalAlignment.Left }; panel.Children.Add(verify);
        // This closes with true without verifying, so Proof stays default. Secret may still hold a
        // failed attempt's value.
        if (allowExisting) { var recover = new Button { Content = "Connect to an existing firm host", HorizontalAlignment = HorizontalAlignment.Left }; panel.Children.Add(recover); recover.Click += (_, _) => DialogResult = true; }
        // The button stays disabled for the whole attempt, so only one verification runs at a
        // time.
        verify.Click += async (_, _) => {
            verify.IsEnabled = false; status.Text = "Opening secure Google verification in your browser…";
            // The timeout text appears only when the 10-minute limit for one attempt fires. If the
            // window was closed, the status is left unchanged.
            try { Secret = ReadSecret(directory); Proof = await VerifyAsync(device, Secret, lifetime.Token); DialogResult = true; }
            catch (OperationCanceledException) { if (!lifetime.IsCancellationRequested) status.Text = "Google verification timed out. Retry when you are ready."; }
            catch (Exception cause) { status.Text = "Google verification did not complete. " + cause.Message; }
            finally { verify.IsEnabled = true; }
        };
        // Cancelling here makes a pending accept or network call throw OperationCanceledException,
        // which the click handler catches without changing the status.
        Closed += (_, _) => { lifetime.Cancel(); client.Dispose(); };
    }
    /// <summary>
    /// Returns the stored secret if the file exists. Otherwise it generates 32 random bytes,
    /// encodes them, and saves them encrypted for the current Windows user. The encrypted bytes go
    /// to a .tmp file first and are then moved into place, so the final path never holds a
    /// half-written file.
    /// </summary>
    static string ReadSecret(string directory) {
        Directory.CreateDirectory(directory); var path = Path.Combine(directory, "google-bootstrap.dpapi");
        if (File.Exists(path)) return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser));
        var created = GoogleOnboardingClient.Base64Url(RandomNumberGenerator.GetBytes(32));
        File.WriteAllBytes(path + ".tmp", ProtectedData.Protect(Encoding.UTF8.GetBytes(created), null, DataProtectionScope.CurrentUser)); File.Move(path + ".tmp", path); return created;
    }
    async Task<JsonElement> VerifyAsync(string device, string secret, CancellationToken cancellation) {
        // Each attempt gets 10 minutes, and closing the dialog ends it sooner.
        using var source = CancellationTokenSource.CreateLinkedTokenSource(cancellation); source.CancelAfter(TimeSpan.FromMinutes(10)); var token = source.Token;
        // Port 0 lets the OS choose a free port. Binding to loopback keeps the listener out of
        // reach of other machines.
        using var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(); var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // A fresh random verifier is made for each attempt and is sent only at redeem time, which
        // ties the redemption to this attempt.
        var verifier = GoogleOnboardingClient.Base64Url(RandomNumberGenerator.GetBytes(32));
        // The redirect URI carries the chosen port and the exact path that the request check below
        // requires.
        var flow = await client.StartAsync(device, secret, verifier, $"http://127.0.0.1:{port}/legaldesk-google-callback/", token);
        Process.Start(new ProcessStartInfo(flow.AuthorizationUrl) { UseShellExecute = true });
        // Each connection is answered, and any request that fails the checks gets a 400 while the
        // loop keeps waiting. A stray or malformed request therefore does not end the attempt.
        while (true) {
            using TcpClient tcp = await listener.AcceptTcpClientAsync(token);
            await using var stream = tcp.GetStream();
            // A connection gets 5 seconds to send its headers. If it stalls, it is dropped and the
            // loop goes on, but only while the attempt itself is not cancelled.
            using var requestCancellation = CancellationTokenSource.CreateLinkedTokenSource(token); requestCancellation.CancelAfter(TimeSpan.FromSeconds(5));
            // Reading one byte at a time lets the loop stop exactly at the end of the headers.
            var bytes = new List<byte>(); var buffer = new byte[1];
            try {
                // Reading stops at end of stream, at the blank line that ends the headers (bytes
                // 13,10,13,10), or after 8192 bytes.
                while (true) { if (await stream.ReadAsync(buffer, requestCancellation.Token) == 0) break; bytes.Add(buffer[0]); if (bytes.Count >= 4 && bytes[^4] == 13 && bytes[^3] == 10 && bytes[^2] == 13 && bytes[^1] == 10) break; if (bytes.Count >= 8192) break; }
            } catch (OperationCanceledException) when (!token.IsCancellationRequested) { continue; }
            // A valid first line such as "GET /legaldesk-google-callback/?state=s&code=c HTTP/1.1"
            // splits into exactly three parts.
            var requestLine = Encoding.ASCII.GetString(bytes.ToArray()).Split("\r\n")[0].Split(' ');
            string? code = null; var accepted = false;
            // The target is prefixed with the loopback host so it parses as an absolute URI. The
            // path must then match exactly.
            if (requestLine.Length == 3 && requestLine[0] == "GET" && Uri.TryCreate("http://127.0.0.1" + requestLine[1], UriKind.Absolute, out var request) && request.AbsolutePath == "/legaldesk-google-callback/") {
                var pairs = request.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries).Select(v => v.Split('=', 2)).Where(v => v.Length == 2).ToArray();
                // Exactly two parameters are allowed, one state and one code. For example,
                // "?state=s&code=c" passes, while "?code=a&code=b" or any additional parameter is
                // rejected.
                if (pairs.Length == 2 && pairs.Count(v => v[0] == "state") == 1 && pairs.Count(v => v[0] == "code") == 1) {
                    // The state must equal the one issued for this flow. The code must be exactly
                    // 43 characters from the base64url alphabet.
                    code = Uri.UnescapeDataString(pairs.Single(v => v[0] == "code")[1]); accepted = Uri.UnescapeDataString(pairs.Single(v => v[0] == "state")[1]) == flow.State && Regex.IsMatch(code, "^[A-Za-z0-9_-]{43}$");
                }
            }
            var body = Encoding.UTF8.GetBytes(accepted ? "Google verification received. Return to LegalDesk to finish firm registration." : "Invalid verification response. Return to LegalDesk and retry.");
            // Content-Length is taken from the encoded body, and Connection: close tells the
            // browser that nothing more comes on this socket.
            var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {(accepted ? "200 OK" : "400 Bad Request")}\r\nContent-Type: text/plain; charset=utf-8\r\nCache-Control: no-store\r\nContent-Security-Policy: default-src 'none'\r\nConnection: close\r\nContent-Length: {body.Length}\r\n\r\n");
            await stream.WriteAsync(head, token); await stream.WriteAsync(body, token);
            if (!accepted) continue;
            // Any failure here propagates to the click handler, which shows its message.
            var complete = await client.RequestAsync($"onboarding/google/flows/{flow.FlowId}/redeem", new { code, state = flow.State, codeVerifier = verifier, firmBootstrapSecret = secret }, token);
            // Clone gives an element that does not depend on the response's JsonDocument.
            return complete.GetProperty("proof").Clone();
        }
    }
}
