/*
 * Builds a WPF panel for the yearly subscription and the desktop trial, and wires its buttons to
 * the store's trial refresh, payment start and server license check. After checkout opens, a
 * six-second dispatcher timer polls the server license. Polling stops when the cached paid-through
 * date moves past the value captured before payment, or when ten minutes pass. Local closures
 * share the captured baseline date and the waiting deadline with the instance's checking flag and
 * lifetime token. Dispose stops polling and cancels pending calls, and the handlers then leave the
 * controls untouched.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LegalDesk.Core;

namespace LegalDesk.App;

public sealed class SubscriptionPage : StackPanel, IDisposable
{
    /// <summary>
    /// Cancelled in Dispose. Every store call takes its token, and the handlers skip their UI
    /// updates once it is cancelled.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(6) };
    /// <summary>
    /// Prevents overlapping server checks when a timer tick and a button click arrive while a check
    /// is still awaiting.
    /// </summary>
    private bool checking;

    public SubscriptionPage(DeskStore store, Action licenseChanged, Action<Uri>? openCheckout = null)
    {
        var registration = store.Registration;
        // Baseline paid-through date. A later check counts as a verified payment only when the
        // cached date becomes non-null or exceeds this value.
        var previous = store.CachedPaidThrough;
        // Non-null only while automatic polling after checkout is active. It also selects the
        // wording of the status and error messages.
        DateTimeOffset? waitingUntil = null;
        Children.Add(new TextBlock { Text = "Yearly subscription", FontSize = 27, FontWeight = FontWeights.SemiBold });
        Children.Add(new TextBlock
        {
            Text = "First year: ₹1,00,000 • Renewal: ₹50,000 per year. The registration server selects the applicable amount; check it before paying. Existing paid time is preserved when you renew early.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 12)
        });
        var entitlement = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 12) };
        Children.Add(entitlement);
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 12) };
        Children.Add(status);
        Children.Add(new TextBlock
        {
            Text = "Desktop trial: 30 days after verified registration. The Primary Owner can request one extra 30-day period. After support approves, check trial access online to save it for offline use. After expiry, search and viewing stay available.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 6)
        });
        // Trial actions are offered only to a registered firm with no cached paid period.
        var checkTrial = new Button { Content = "Check trial access", HorizontalAlignment = HorizontalAlignment.Left, IsEnabled = registration.RegistrationId is not null && previous is null };
        var requestTrial = new Button { Content = "Request 30-day extension", HorizontalAlignment = HorizontalAlignment.Left, IsEnabled = checkTrial.IsEnabled };
        Children.Add(checkTrial);
        Children.Add(requestTrial);
        var trialMessage = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 12) };
        Children.Add(trialMessage);
        // Disables both trial buttons during the call. Afterwards it re-enables trial checking
        // only while no paid period is cached, and the extension request only when the server
        // reports the extension as available. On a failed call canRequest stays true, so the
        // request button comes back whenever trial checking does.
        async Task TrialAsync(bool request)
        {
            checkTrial.IsEnabled = requestTrial.IsEnabled = false;
            bool canRequest = true;
            try
            {
                var trial = await store.RefreshTrialAsync(request, lifetime.Token);
                Refresh();
                licenseChanged();
                canRequest = trial.Extension == "available";
                // Pending and approved extensions get their own text; any other state shows the
                // store's license message.
                trialMessage.Text = trial.Extension switch { "pending" => "Extension requested. Check trial access after support approves it.", "approved" => $"Extension approved. It starts {trial.ExtensionStartsOn:dd-MM-yyyy} and lasts 30 days.", _ => store.LicenseState.Message };
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
            catch (Exception ex) { trialMessage.Text = ex.Message; }
            finally { if (!lifetime.IsCancellationRequested) { checkTrial.IsEnabled = store.CachedPaidThrough is null; requestTrial.IsEnabled = checkTrial.IsEnabled && canRequest; } }
        }
        checkTrial.Click += async (_, _) => await TrialAsync(false);
        requestTrial.Click += async (_, _) => await TrialAsync(true);
        var pay = new Button { Content = "Open secure Razorpay checkout", HorizontalAlignment = HorizontalAlignment.Left, IsEnabled = registration.RegistrationId is not null };
        Children.Add(pay);
        var verify = new Button { Content = "Check payment status", HorizontalAlignment = HorizontalAlignment.Left, IsEnabled = registration.RegistrationId is not null };
        Children.Add(verify);
        Children.Add(new TextBlock
        {
            Text = "Payment opens in your system browser. Return here after payment; this page checks automatically for up to 10 minutes while it remains open. Only a server-verified captured payment activates or renews the signed license. No recurring debit is authorized by this page. If internet is interrupted, reopen this page and check payment status; never pay again just because a refresh failed.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 16, 0, 0)
        });
        if (registration.RegistrationId is null) status.Text = "Complete firm registration before payment.";

        // Displays the day before the cached paid-through date. A stored value of 01-04-2026
        // therefore shows as covered through 31-03-2026.
        void Refresh()
        {
            var paidThrough = store.CachedPaidThrough;
            entitlement.Text = store.LicenseState.Message + (paidThrough is null ? "" : $"\nPaid subscription covered through {paidThrough.Value.AddDays(-1):dd-MM-yyyy} (including cached renewals).");
        }

        Refresh();
        async Task CheckAsync()
        {
            // Returns at once while another check is running or after disposal, so ticks and
            // clicks never stack.
            if (checking || lifetime.IsCancellationRequested) return;
            checking = true; verify.IsEnabled = false;
            try
            {
                await store.RefreshServerLicenseAsync(lifetime.Token);
                Refresh(); licenseChanged();
                var paidThrough = store.CachedPaidThrough;
                // A new or later paid-through date ends polling and becomes the new baseline, so a
                // further manual check reports no additional year.
                if (paidThrough is not null && (previous is null || paidThrough > previous)) { timer.Stop(); waitingUntil = null; previous = paidThrough; status.Text = "Payment verified. The yearly subscription was activated/renewed and saved on this host. Full use follows the license start and expiry dates; prepaid renewals start automatically offline."; return; }
                status.Text = "Server license checked. " + (waitingUntil is null ? "No additional paid year was found." : "Waiting for a newly captured payment…");
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
            catch (Exception ex) { status.Text = ex.Message + (waitingUntil is null ? "" : " This page will retry; your cached license and local records are preserved on network failure."); }
            finally { checking = false; verify.IsEnabled = registration.RegistrationId is not null; }
        }

        pay.Click += async (_, _) =>
        {
            pay.IsEnabled = false;
            try
            {
                // The baseline is captured before checkout, so only a date change after this point
                // counts as the new payment.
                previous = store.CachedPaidThrough;
                var checkout = await store.BeginYearlyPaymentAsync(lifetime.Token);
                (openCheckout ?? (uri => Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })))(checkout);
                // Sets the polling deadline. At six-second ticks, ten minutes allows about 100
                // automatic checks.
                waitingUntil = DateTimeOffset.UtcNow.AddMinutes(10);
                status.Text = "Complete checkout in the browser. This page will apply the verified yearly license automatically.";
                timer.Start();
            }
            catch (Exception ex) { status.Text = ex.Message; }
            finally { pay.IsEnabled = registration.RegistrationId is not null; }
        };
        verify.Click += async (_, _) => await CheckAsync();
        timer.Tick += async (_, _) =>
        {
            // Once the deadline passes, polling stops and the deadline is cleared, so later manual
            // checks use the non-waiting messages.
            if (waitingUntil is not null && waitingUntil <= DateTimeOffset.UtcNow)
            {
                timer.Stop(); waitingUntil = null;
                status.Text = "Automatic checks paused after 10 minutes. If you paid, click Check payment status. Do not make another payment until the existing transaction is checked.";
            }
            else await CheckAsync();
        };
    }

    /// <summary>
    /// Stops the timer first so no new tick starts, then cancels outstanding store calls before
    /// releasing the token source.
    /// </summary>
    public void Dispose()
    {
        timer.Stop();
        lifetime.Cancel();
        lifetime.Dispose();
    }
}
