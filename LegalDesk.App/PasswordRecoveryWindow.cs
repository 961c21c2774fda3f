/*
 * Runs a two-step reset of the owner's offline password. Send asks the store to begin recovery,
 * reveals the code and password fields, and enables Reset. Reset checks the new password locally,
 * then completes recovery with the saved recovery state, the entered code and the new password.
 * Both handlers share the captured recovery variable and the lifetime token, which is cancelled
 * when the window closes. On success, RecoveredEmail is set and DialogResult becomes true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LegalDesk.Core;

namespace LegalDesk.App;

public sealed class PasswordRecoveryWindow : Window
{
    private readonly System.Threading.CancellationTokenSource lifetime = new();

    /// <summary>
    /// Empty unless a reset completed.
    /// </summary>
    public string RecoveredEmail { get; private set; } = "";

    public PasswordRecoveryWindow(DeskStore store)
    {
        // Applies the application's Window style by dynamic resource lookup.
        SetResourceReference(StyleProperty, typeof(Window));
        Title = "Forgot password • NextGen LegalDesk";
        Width = 580;
        Height = 700;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DialogLayout.FitContent(this);
        DockPanel root = new() { Margin = new Thickness(28) };
        Content = root;
        StackPanel footer = new();
        // The footer is docked first, so the scrolling body fills the remaining space and the
        // status and Reset button stay visible.
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Firebrick, Margin = new Thickness(0, 12, 0, 12) };
        footer.Children.Add(status);
        Button reset = new() { Content = "Reset password", IsEnabled = false };
        footer.Children.Add(reset);
        StackPanel body = new();
        root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        body.Children.Add(Branding.Banner(360));
        body.Children.Add(new TextBlock { Text = "Reset your offline password", FontSize = 25, FontWeight = FontWeights.Bold });
        body.Children.Add(new TextBlock { Text = "Internet is required. A code is sent only to the registered Primary Owner's verified Google email. LegalDesk cannot retrieve or email an existing password. Staff should ask the firm administrator to reset their local password.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 12) });
        Button send = new() { Content = "Send reset code to Primary Owner" };
        body.Children.Add(send);
        StackPanel fields = new() { Visibility = Visibility.Collapsed };
        body.Children.Add(fields);
        fields.Children.Add(new TextBlock { Text = "Eight-digit email code" });
        TextBox code = new() { MaxLength = 8 };
        fields.Children.Add(code);
        fields.Children.Add(new TextBlock { Text = "New offline password" });
        PasswordBox password = new();
        fields.Children.Add(password);
        fields.Children.Add(new TextBlock { Text = "Use 12–256 characters. Spaces, numbers and symbols are allowed; uppercase letters and special characters are not required. Use a separate LegalDesk password, not your Gmail password.", TextWrapping = TextWrapping.Wrap });
        fields.Children.Add(new TextBlock { Text = "Confirm new password" });
        PasswordBox confirm = new();
        fields.Children.Add(confirm);
        // Holds the result of the last successful Send. A failed Send sets it back to null, which
        // disables Reset again.
        OwnerPasswordRecovery? recovery = null;
        send.Click += async (_, _) =>
        {
            // Both buttons stay disabled during the request, so requests cannot overlap.
            send.IsEnabled = false;
            reset.IsEnabled = false;
            status.Text = "Requesting reset email…";
            try
            {
                using GoogleOnboardingClient client = new();
                recovery = await store.BeginOwnerPasswordRecoveryAsync(client, lifetime.Token);
                fields.Visibility = Visibility.Visible;
                status.Text = "Email service accepted the code for " + recovery.Email + ". Check Inbox and Spam. It expires in 10 minutes; five incorrect attempts lock it. A new request invalidates the previous code.";
            }
            catch (Exception ex) { recovery = null; fields.Visibility = Visibility.Collapsed; status.Text = ex.Message; }
            finally { send.IsEnabled = true; reset.IsEnabled = recovery is not null; }
        };
        reset.Click += async (_, _) =>
        {
            send.IsEnabled = false;
            reset.IsEnabled = false;
            try
            {
                // These checks run before any network call, and any exception they throw lands in
                // status through the catch.
                PasswordRules.Validate(password.Password);
                if (password.Password != confirm.Password) throw new ArgumentException("New passwords do not match.");
                if (recovery is null) throw new InvalidOperationException("Request a reset code first.");
                using GoogleOnboardingClient client = new();
                // The code is trimmed. On failure, recovery is kept, so the user can retry against
                // the same request.
                await store.CompleteOwnerPasswordRecoveryAsync(recovery, code.Text.Trim(), password.Password, client, lifetime.Token);
                RecoveredEmail = recovery.Email;
                // The secret fields are cleared before DialogResult closes the window.
                password.Clear();
                confirm.Clear();
                code.Clear();
                DialogResult = true;
            }
            catch (Exception ex) { status.Text = ex.Message; }
            finally { send.IsEnabled = true; reset.IsEnabled = recovery is not null; }
        };
        // Cancelling the token ends any request still awaiting when the window closes.
        Closed += (_, _) => lifetime.Cancel();
    }
}
