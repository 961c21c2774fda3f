/*
 * A WPF page that lets the verified Primary Owner set up, run, verify and restore encrypted Google
 * Drive backups through a DriveBackupCoordinator and its settings store. The constructor builds
 * every control in display order. Each action button comes from one local helper that disables all
 * action buttons while its task runs, checks the Primary Owner first, and writes any exception
 * message to the status line. Backup history is wrapped for a search filter control. The page
 * redraws account and progress text whenever the coordinator raises Changed, and Dispose cancels
 * the shared lifetime token and unsubscribes.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;
using LegalDesk.Core;

namespace LegalDesk.App;

/// <summary>
/// The host must dispose this page, because the coordinator's Changed event holds the Refresh
/// delegate and, through it, this page.
/// </summary>
public sealed class DriveBackupPage : StackPanel, IDisposable
{
    private readonly DriveBackupCoordinator coordinator;
    /// <summary>
    /// Holds the exact delegate instance added to coordinator.Changed so Dispose can remove it; a
    /// newly created delegate would not match the subscribed one.
    /// </summary>
    private readonly Action refresh;
    /// <summary>
    /// Its token is passed to authorize, disconnect, history, verify and restore calls, so those
    /// calls see cancellation once the page is disposed.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// One shared message line: success texts, error messages from any action and Refresh output
    /// overwrite each other, and the last writer wins.
    /// </summary>
    private readonly TextBlock status = new() { TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,12,0,12) };
    /// <summary>
    /// Every button created by Action, used to disable them all while one operation runs so two
    /// operations cannot overlap from this page.
    /// </summary>
    private readonly List<Button> actions = [];

    public DriveBackupPage(DeskStore store, DriveBackupCoordinator coordinator,
        Func<Task> stopOffice, Action restored)
    {
        this.coordinator = coordinator;
        // Each control below reads its starting value from its own settings.Load() call rather
        // than from one cached copy.
        DriveSettingsStore settings = coordinator.Settings;
        Children.Add(new TextBlock { Text = "Google Drive backup & recovery", FontSize = 27,
            FontWeight = FontWeights.SemiBold });
        Children.Add(new TextBlock { Text = "Optional external backup: encrypted copies leave the firm and " +
            "are stored in the Primary Owner's Google Drive app-data area. No business data is uploaded to the " +
            "registration server. Drive is historical backup, not live synchronization.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 12) });
        Children.Add(status);
        // Consent starts ticked when backups are already enabled, the same flag that seeds the
        // scheduled-backup box; RequireConsent checks this box before connecting, saving the
        // schedule and Backup Now.
        CheckBox consent = new() { Content = new TextBlock {
            Text = "I authorize encrypted firm backups in the Primary Owner's Drive and the selected retention " +
            "policy, including permanent deletion of expired backups while preserving at least the newest verified snapshot.",
            TextWrapping = TextWrapping.Wrap }, Margin = new Thickness(0, 8, 0, 12),
            IsChecked = settings.Load().Enabled };
        Children.Add(consent);
        // Values are hour counts held as strings and matched against FrequencyHours.ToString(), so
        // a stored 24 selects "Daily" while a stored value other than 1, 24 or 168 leaves nothing
        // selected.
        ComboBox schedule = new() { ItemsSource = new[] { new Choice("1", "Every hour"),
            new Choice("24", "Daily (recommended)"), new Choice("168", "Weekly") },
            DisplayMemberPath = nameof(Choice.Label),
            SelectedValuePath = nameof(Choice.Value),
            SelectedValue = settings.Load().FrequencyHours.ToString() };
        Children.Add(schedule);
        // Items are boxed ints, so a stored RetentionDays of 30 selects the second entry and the
        // later (int) cast in the schedule save reads it back directly.
        ComboBox retention = new() { ItemsSource = new[] { 7, 30, 90 },
            SelectedItem = settings.Load().RetentionDays };
        Children.Add(new TextBlock { Text = "Retention (days); the newest verified snapshot is always retained" });
        Children.Add(retention);
        CheckBox auto = new() { Content = "Enable scheduled backups on this host",
            IsChecked = settings.Load().Enabled };
        Children.Add(auto);
        TextBlock account = new() { TextWrapping = TextWrapping.Wrap };
        Children.Add(account);
        DataGrid history = new() { AutoGenerateColumns = false, IsReadOnly = true,
            MinHeight=180, MaxHeight=330, Margin=new Thickness(0,16,0,10) };
        foreach ((string title, string property) in new[] {
            ("Created (UTC)", nameof(DriveBackupFile.CreatedAt)),
            ("Encrypted size (bytes)", nameof(DriveBackupFile.Size)),
            ("Backup reference", nameof(DriveBackupFile.BackupId)) })
            history.Columns.Add(new DataGridTextColumn { Header = title,
                Binding = new Binding(property), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        ContentControl historyFilters = new();
        void PopulateHistory(IEnumerable<DriveBackupFile> backups)
        {
            // Each backup becomes a dictionary keyed by the bound column names plus a "backup"
            // entry holding the original object, which the selector hands back to
            // RecordSearchFilters; verify and restore later require history.SelectedItem to be a
            // DriveBackupFile.
            List<Dictionary<string, object>> records = backups.Select(backup => new Dictionary<string, object>
            {
                [nameof(DriveBackupFile.CreatedAt)] = backup.CreatedAt,
                [nameof(DriveBackupFile.Size)] = backup.Size,
                [nameof(DriveBackupFile.BackupId)] = backup.BackupId,
                ["backup"] = backup
            }).ToList();
            historyFilters.Content = new RecordSearchFilters(history, records, row => row["backup"]);
        }
        // Starts empty so the filter control exists before any history is fetched; rows arrive
        // only through Backup Now or Refresh backup history.
        PopulateHistory([]);
        // Created here but added to the page further down, below the history grid, where the
        // verify and restore fields belong.
        PasswordBox key = new(), password = new(), confirm = new();
        // Passes only when a Primary Owner is recorded and the signed-in username equals its
        // email; with nobody signed in, Current?.Username is null and the check fails.
        void RequirePrimaryOwner()
        {
            GoogleOwner? owner = store.PrimaryOwner;
            if (owner == null || store.Current?.Username != owner.Email)
                throw new UnauthorizedAccessException("Sign in as the verified Primary Owner on the firm host to manage Drive backup.");
        }
        // Runs the owner check first, so the consent message is shown only to the Primary Owner.
        void RequireConsent()
        {
            RequirePrimaryOwner();
            if (consent.IsChecked != true)
                throw new ArgumentException("Confirm the external encrypted-backup and retention consent first.");
        }
        Button Action(string title, Func<Task> action)
        {
            Button button = new() { Content = title, HorizontalAlignment = HorizontalAlignment.Left };
            actions.Add(button); Children.Add(button);
            button.Click += async (_, _) =>
            {
                // All buttons are disabled before the task starts and re-enabled in finally,
                // whether it succeeds or throws.
                foreach (Button b in actions) b.IsEnabled = false;
                // The owner check runs here for every action, so bodies without their own check,
                // such as verify and restore, are still guarded.
                try { RequirePrimaryOwner(); await action(); }
                catch (Exception ex) { status.Text = ex.Message; }
                finally { foreach (Button b in actions) b.IsEnabled = true; }
            };
            return button;
        }
        Action("Import Google Desktop OAuth JSON", () =>
        {
            RequirePrimaryOwner();
            OpenFileDialog dialog = new() { Filter = "Google Desktop OAuth JSON|*.json" };
            // Status changes only when a file is chosen; cancelling the dialog leaves the previous
            // message.
            if (dialog.ShowDialog() == true)
            {
                settings.ImportClient(dialog.FileName);
                status.Text = "Desktop OAuth client imported securely. Enable Drive API in the same Google Cloud project, then connect.";
            }
            return Task.CompletedTask;
        });
        Action("Connect Primary Owner's Google Drive", async () =>
        {
            RequireConsent();
            // The null-forgiving operator rests on RequireConsent, which has just thrown if no
            // Primary Owner is recorded.
            await coordinator.Authorization.AuthorizeAsync(store.PrimaryOwner!, lifetime.Token);
            status.Text = "Drive connected. Enroll a recovery key and create a verified backup before relying on cloud recovery.";
            // The email is read back from freshly loaded settings after authorization finishes.
            account.Text = "Connected account: " + settings.Load().Email;
        });
        Action("Manage portable recovery key", () =>
        {
            RequirePrimaryOwner();
            DriveSettings current = settings.Load();
            Window dialog = new() { Title = "Portable recovery key", Width = 620, Height = 560,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Window.GetWindow(this) };
            DialogLayout.FitContent(dialog);
            StackPanel stack = new() { Margin = new Thickness(28) };
            dialog.Content = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            // An existing key is shown again; a new one is generated only when none is stored. It
            // is not saved until confirmation, so closing the dialog discards it and reopening
            // generates a different key.
            string recovery = current.RecoveryKey.Length == 0 ? BackupEncryption.NewRecoveryKey() : current.RecoveryKey;
            stack.Children.Add(new TextBlock { Text = "Store this recovery key securely outside the computer. It is not sent to the registration server or uploaded beside backups. Without it, Google sign-in alone cannot decrypt a lost computer's backups.", TextWrapping = TextWrapping.Wrap });
            TextBox box = new() { Text = recovery, IsReadOnly = true, TextWrapping = TextWrapping.Wrap };
            stack.Children.Add(box);
            CheckBox saved = new() { Content = new TextBlock { Text = "I saved this key outside this computer and understand that losing it may make encrypted backups unrecoverable.", TextWrapping = TextWrapping.Wrap }, Margin = new Thickness(0, 12, 0, 12) };
            stack.Children.Add(saved);
            stack.Children.Add(new TextBlock { Text = "Re-enter the complete recovery key to confirm" });
            PasswordBox repeated = new();
            stack.Children.Add(repeated);
            TextBlock error = new() { TextWrapping = TextWrapping.Wrap };
            stack.Children.Add(error);
            Button confirm = new() { Content = "Confirm recovery method" };
            stack.Children.Add(confirm);
            confirm.Click += (_, _) =>
            {
                // Only the re-entered text is trimmed, and it must equal the shown key exactly,
                // case included, with the storage box ticked.
                if (saved.IsChecked != true || repeated.Password.Trim() != recovery)
                {
                    error.Text = "Confirm secure external storage and enter the exact recovery key.";
                    return;
                }
                // Settings are reloaded rather than reusing current, so other fields saved since
                // the dialog opened are kept and only RecoveryKey is replaced.
                settings.Save(settings.Load() with { RecoveryKey = recovery });
                // Setting DialogResult closes the modal dialog and returns control to ShowDialog
                // below.
                dialog.DialogResult = true;
            };
            dialog.ShowDialog();
            return Task.CompletedTask;
        });
        Action("Save backup schedule", async () =>
        {
            RequireConsent();
            DriveSettings current = settings.Load();
            // Both a Drive refresh token and a confirmed recovery key are required; for example, a
            // connected Drive with no key still throws here.
            if (current.RefreshToken.Length == 0 || current.RecoveryKey.Length == 0)
                throw new InvalidOperationException("Connect Drive and confirm a portable recovery key before enabling backups.");
            // Only the enabled flag, frequency and retention are replaced on the loaded settings;
            // "Daily" yields SelectedValue "24", parsed as 24 hours, and a missing retention
            // selection falls back to 30 days.
            await BackupTaskRegistration.SaveAsync(store, current with {
                Enabled=auto.IsChecked==true,
                FrequencyHours=int.Parse(Convert.ToString(schedule.SelectedValue) ?? "24",CultureInfo.InvariantCulture),
                RetentionDays=(int)(retention.SelectedItem??30)});
            status.Text = "Schedule saved. Windows checks every 15 minutes, including while LegalDesk is closed. " +
                "This Windows account must be signed in and the computer awake; overdue backups retry at sign-in. No Windows password is stored.";
        });
        Action("Backup Now", async () =>
        {
            RequireConsent();
            // BackupNowAsync takes no token, and history is reloaded only after it completes.
            await coordinator.BackupNowAsync();
            PopulateHistory(await coordinator.HistoryAsync(lifetime.Token));
        });
        Action("Refresh backup history", async () =>
        {
            RequirePrimaryOwner();
            PopulateHistory(await coordinator.HistoryAsync(lifetime.Token));
            // The message is chosen from the rows the grid shows after the reload.
            status.Text = history.Items.Count == 0
                ? "No verified backup was found for this firm/account. Existing local records were not changed."
                : "Verified restore points loaded. Select a backup to verify or restore.";
        });
        // Added only when the store reports a pending recovery at construction; the button stays
        // on the page after the decision is confirmed.
        if (store.RecoveryPending) Action("Continue without backup restore", () =>
        {
            RequirePrimaryOwner();
            if (MessageBox.Show(Window.GetWindow(this),
                "This replacement host currently has no restored case/document history. Continue without restoring? " +
                "This does not download firm records from the registration server. Previous backups are retained; " +
                "do not overwrite newer data without review.",
                "Confirm recovery decision", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
                is MessageBoxResult.Yes)
            {
                // Runs only on an explicit Yes, since No is the dialog's default result.
                store.ConfirmRecoveryWithoutRestore();
                status.Text = "Owner confirmed continuing without restore. Existing backups were not deleted.";
            }
            return Task.CompletedTask;
        });
        // Placed after the earlier buttons so the filter, grid, key field and the verify and
        // restore actions appear together below them.
        Children.Add(historyFilters);
        Children.Add(history);
        Children.Add(new TextBlock { Text = "Recovery key for selected backup" });
        Children.Add(key);
        Action("Verify selected backup", async () =>
        {
            if (history.SelectedItem is not DriveBackupFile backup) throw new ArgumentException("Select a verified backup first.");
            // A successful verify writes nothing here; status then changes only through the
            // coordinator's Changed event.
            await coordinator.VerifyAsync(backup, key.Password.Trim(), lifetime.Token);
        });
        Children.Add(new TextBlock { Text = "New offline Owner password for restore" });
        Children.Add(password);
        Children.Add(new TextBlock { Text = "Use 12–256 characters. Spaces, numbers and symbols are allowed; " +
            "uppercase letters and special characters are not required. Use a separate LegalDesk password, not your Gmail password.",
            TextWrapping = TextWrapping.Wrap });
        Children.Add(new TextBlock { Text = "Confirm new Owner password" });
        Children.Add(confirm);
        Action("Restore selected backup", async () =>
        {
            if (history.SelectedItem is not DriveBackupFile backup) throw new ArgumentException("Select a verified backup first.");
            // Exact comparison without trimming, unlike the recovery key, so leading or trailing
            // spaces count as password characters.
            if (password.Password != confirm.Password) throw new ArgumentException("New passwords do not match.");
            // The callback receives the inspected backup and returns true only on Yes, with No as
            // the default; stopOffice and the lifetime token are passed through to the
            // coordinator.
            await coordinator.RestoreAsync(backup, key.Password.Trim(), password.Password,
                inspection => MessageBox.Show(Window.GetWindow(this),
                    $"Replace this host's records with the backup from {inspection.Manifest.CreatedAt:u}?\n\n" +
                    $"Firm: {inspection.Manifest.FirmName}\nClients: {inspection.Clients}, active cases: " +
                    $"{inspection.Cases}, documents: {inspection.Documents}\n\nA safety copy is retained. Other " +
                    "restored accounts remain disabled until reviewed and reset. Network mode becomes Local. Sign in " +
                    "again with your new Owner password. The license is not extended by recovery.",
                    "Confirm disaster recovery", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
                    is MessageBoxResult.Yes, stopOffice, lifetime.Token);
            // No signed-in user after the call is taken as a completed restore: the secret fields
            // are cleared and the host's restored callback runs. While a user is still signed in,
            // nothing is cleared.
            if (store.Current == null)
            {
                key.Clear(); password.Clear(); confirm.Clear();
                restored();
            }
        });
        Action("Disconnect Drive", async () =>
        {
            RequirePrimaryOwner();
            // Status and account text change only after DisconnectAsync returns; a failure leaves
            // both and shows the error instead.
            await coordinator.Authorization.DisconnectAsync(lifetime.Token);
            status.Text = "Drive disconnected and automatic backups disabled. Existing encrypted backups and your recovery method were retained.";
            account.Text = "Drive disconnected";
        });
        Children.Add(new TextBlock { Text="Keep a separate encrypted manual backup. Quota, revoked permission, "+
            "offline periods, sleep or signing out of Windows can delay protection. Save the schedule again to authorize the "+
            "Windows background task; it runs without a LegalDesk login. This Windows account must remain signed in. Do not "+
            "delete the last verified backup or retire the old computer until a replacement-host recovery has been tested.",
            TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,16,0,0)});
        void Refresh()
        {
            DriveBackupProgress progress = coordinator.Progress;
            // A stored email of length zero shows "Not connected".
            account.Text = "Drive account: " + (settings.Load().Email is { Length: > 0 } email ? email : "Not connected");
            // Builds a multi-line summary, for example the state, then "Last successful backup:
            // None", then the verification time; a line for LastError is appended only when it is
            // non-empty.
            status.Text = progress.State + "\nLast successful backup: " +
                (progress.LastBackupAt?.ToString("u") ?? "None") +
                "\nLast full verification: " + (progress.LastVerified?.ToString("u") ?? "None") +
                (progress.LastError.Length == 0 ? "" : "\n" + progress.LastError);
        }
        // Stored in the field before subscribing so Dispose removes this same instance.
        refresh = Refresh;
        coordinator.Changed += refresh;
        // Paints the current state once, since Changed fires only on later updates.
        Refresh();
    }

    public void Dispose()
    {
        // Cancels first so pending calls holding the token stop before the page detaches from
        // coordinator updates.
        lifetime.Cancel();
        coordinator.Changed -= refresh;
    }
}
