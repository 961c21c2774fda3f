/*
 * A modal dialog that works in one of two modes. In create mode it generates a new backup recovery
 * key and makes the user confirm it. In unlock mode it collects a previously saved key. On a valid
 * OK it publishes the key through RecoveryKey and sets DialogResult to true, so callers should
 * check the ShowDialog result before reading the key.
 */
using System.Windows;
using System.Windows.Controls;
using LegalDesk.Core;

namespace LegalDesk.App;

/// <summary>
/// Direct file/offline backup protection is intentionally separate from the
/// Google Drive recovery key. Losing this manual key makes
/// that encrypted backup unrecoverable.
/// </summary>
internal sealed class ManualBackupKeyWindow : Window {
    /// <summary>
    /// Stays empty unless OK passes validation, so an empty value also follows Cancel or closing
    /// the window.
    /// </summary>
    internal string RecoveryKey { get; private set; } = "";

    internal ManualBackupKeyWindow(Window owner, bool create) {
        Owner = owner;
        Title = create
            ? "Save encrypted backup recovery key"
            : "Unlock encrypted backup";
        Width = 580;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DialogLayout.FitContent(this);
        StackPanel panel = new() { Margin = new Thickness(24) };
        Content = panel;
        panel.Children.Add(new TextBlock {
            Text = create
                ? "Save this key securely outside this computer. It is needed to restore this manual backup and is separate from your Drive recovery key."
                : "Enter the recovery key saved when this manual backup was created. Your password and Google sign-in cannot replace it.",
            TextWrapping = TextWrapping.Wrap
        });
        // The key is generated once, when the dialog is built, and the OK check compares against
        // this same value. Cancelling discards it.
        string generated = create ? BackupEncryption.NewRecoveryKey() : "";
        if (create) panel.Children.Add(new TextBox { Text = generated, IsReadOnly = true, TextWrapping = TextWrapping.Wrap });
        CheckBox saved = new() {
            Content = "I saved this key securely outside this computer",
            Margin = new Thickness(0, 12, 0, 8)
        };
        if (create) panel.Children.Add(saved);
        panel.Children.Add(new TextBlock { Text = create
            ? "Re-enter the complete key to confirm"
            : "Recovery key" });
        PasswordBox key = new();
        panel.Children.Add(key);
        TextBlock error = new() {
            TextWrapping = TextWrapping.Wrap
        };
        panel.Children.Add(error);
        Button ok = new() {
            Content = create ? "Create encrypted backup" : "Unlock backup",
            IsDefault = true
        };
        panel.Children.Add(ok);
        Button cancel = new() { Content = "Cancel", IsCancel = true };
        panel.Children.Add(cancel);
        ok.Click += (_, _) => {
            string supplied = key.Password.Trim();
            // Create mode needs both the ticked checkbox and a trimmed entry that matches the
            // generated key exactly, with case counted. Unlock mode skips this and accepts any
            // non-empty text.
            if (create && (saved.IsChecked != true || supplied != generated)) {
                error.Text = "Save the key, select the checkbox and re-enter the exact key.";
                return;
            }
            // Whitespace-only input trims to an empty string and is rejected here.
            if (supplied.Length == 0) {
                error.Text = "Enter your backup recovery key.";
                return;
            }
            RecoveryKey = supplied;
            // The password box is cleared before DialogResult closes the window, so the key
            // remains only in RecoveryKey.
            key.Clear();
            DialogResult = true;
        };
    }
}
