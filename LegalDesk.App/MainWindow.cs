/*
 * Builds the signed-in window: a sidebar of pages filtered by role and module access, and a page
 * area rebuilt from scratch whenever a page is chosen. Show disposes the previous page's lifetime,
 * sets HelpTopic and builds the header. It then switches on the page key to a builder, and each
 * builder reads fresh data from the store. Button actions go through Run, so an exception becomes
 * a warning box instead of ending the window. The caller learns what to do next from SignedOut or
 * NewConnection once the window has closed.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using LegalDesk.Core;
using LegalDesk.Host;

namespace LegalDesk.App;

/// <summary>
/// The sidebar of pages and the page area. HelpTopic is the shown page's key, which is also the key
/// of its workflow, tutorial videos and help topic.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// en-IN groups digits in lakhs and crores, so 12345678 hundredths shows as ₹1,23,456.78.
    /// </summary>
    private static readonly CultureInfo India = CultureInfo.GetCultureInfo("en-IN");
    private readonly IDeskService store;
    private readonly IDesktopInteraction desktop;
    private readonly DesktopConnection connection;
    private readonly DriveBackupCoordinator? drive;
    /// <summary>
    /// Called when the pairing file is saved, not at construction, so it reflects the office host
    /// running at that moment. It is null while no host runs.
    /// </summary>
    private readonly Func<OfficePairing?> pairing;
    private readonly Func<Task> stopOffice;
    private readonly ContentControl page = new();
    private readonly TextBlock license = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12, 12, 12, 0), FontSize = 12 };
    /// <summary>
    /// The one disposable page on show, set only through Owned. It is disposed on each page change
    /// and when the window closes.
    /// </summary>
    private IDisposable? pageLifetime;
    /// <summary>
    /// Starts at "dashboard" to match the sidebar's first entry.
    /// </summary>
    internal string HelpTopic { get; private set; } = "dashboard";
    /// <summary>
    /// Set when the window closed to sign out, so the program shows the sign-in window again.
    /// </summary>
    public bool SignedOut { get; private set; }
    /// <summary>
    /// Set when the workspace setup changed; the program reopens with it.
    /// </summary>
    public DesktopConnection? NewConnection { get; private set; }

    public MainWindow(IDeskService store, IDesktopInteraction desktop, DesktopConnection connection, DriveBackupCoordinator? drive, Func<OfficePairing?> pairing, Func<Task> stopOffice)
    {
        (this.store, this.desktop, this.connection, this.drive, this.pairing, this.stopOffice) = (store, desktop, connection, drive, pairing, stopOffice);
        // An implicit style keyed by typeof(Window) does not reach derived window types, so the
        // App's paper background and font size are applied by reference.
        SetResourceReference(StyleProperty, typeof(Window));
        HelpService.Register();
        Title = store.Firm + " • NextGen LegalDesk • v" + App.DisplayVersion;
        Width = 1280; Height = 820; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Needs a signed-in account before the window is built.
        var owner = store.Current!.Role == LocalRole.Owner;
        var access = store.GetModuleAccess();
        var pages = new List<Choice> { new("dashboard", "Dashboard") };
        // Owner-only modules are not in the access map, so only owners see them.
        pages.AddRange(Catalog.Modules.Where(m => owner || access.GetValueOrDefault(m.Key) >= ModuleAccess.View).Select(m => new Choice(m.Key, m.Title)));
        if (owner || access.GetValueOrDefault("documents") >= ModuleAccess.View) pages.Add(new("documents", "Documents"));
        pages.Add(new("calendar", "Calendar"));
        // Only the host's own store is a DeskStore, so staff computers never get these pages. Show
        // casts the store to DeskStore for both of them.
        if (owner && store is DeskStore) { pages.Add(new("subscription", "Subscription & payment")); pages.Add(new("drive", "Backup & recovery")); }
        if (owner) { pages.Add(new("settings", "Settings")); pages.Add(new("audit", "Audit log")); }
        var sidebar = new ListBox { ItemsSource = pages, DisplayMemberPath = nameof(Choice.Label), Width = 230, BorderThickness = new Thickness(0) };
        var signOut = new Button { Content = "Sign out " + store.Current.Username, Margin = new Thickness(12) };
        // SignedOut is set before Close so the Closed handler logs out and the caller shows the
        // sign-in window again.
        signOut.Click += (_, _) => { SignedOut = true; Close(); };
        var side = new DockPanel();
        DockPanel.SetDock(signOut, Dock.Bottom); side.Children.Add(signOut);
        DockPanel.SetDock(license, Dock.Bottom); side.Children.Add(license);
        side.Children.Add(sidebar);
        var root = new DockPanel();
        DockPanel.SetDock(side, Dock.Left); root.Children.Add(side);
        root.Children.Add(page);
        Content = root;
        sidebar.SelectionChanged += (_, _) => { if (sidebar.SelectedItem is Choice choice) Show(choice); };
        // Selecting index 0 raises SelectionChanged, which shows the dashboard while the window is
        // being built.
        sidebar.SelectedIndex = 0;
        // The signed-in session ends with the window; pages holding timers or server calls stop.
        Closed += (_, _) => { pageLifetime?.Dispose(); if (SignedOut && store.Current is not null) store.Logout(); };
    }

    private void Report(Exception cause) => MessageBox.Show(this, cause.Message, "LegalDesk", MessageBoxButton.OK, MessageBoxImage.Warning);
    /// <summary>
    /// Any exception from the action shows its message as a warning. The action stops where it
    /// threw, so later steps such as a reload do not run.
    /// </summary>
    private void Run(Action action) { try { action(); } catch (Exception cause) { Report(cause); } }
    private async Task RunAsync(Func<Task> action) { try { await action(); } catch (Exception cause) { Report(cause); } }
    /// <summary>
    /// A button that is created disabled stays disabled, which is how missing access greys out an
    /// action. Clicks run through Run.
    /// </summary>
    private Button Action(Panel panel, string text, Action action, bool enabled = true)
    {
        var button = new Button { Content = text, IsEnabled = enabled, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(10, 4, 10, 4) };
        button.Click += (_, _) => Run(action);
        panel.Children.Add(button);
        return button;
    }

    /// <summary>
    /// Also serves as the reload for Records and Documents, since calling it with the same key
    /// rebuilds that page from the store.
    /// </summary>
    private void Show(Choice choice)
    {
        // Disposed first so the old page's timers or server calls stop before the new page is
        // built.
        pageLifetime?.Dispose(); pageLifetime = null;
        HelpTopic = choice.Value;
        var layout = new DockPanel { Margin = new Thickness(20) };
        var header = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(header, Dock.Top); layout.Children.Add(header);
        header.Children.Add(new TextBlock { Text = choice.Label, FontSize = 24, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 20, 0) });
        Action(header, "Workflow", () => PageWorkflow.Show(this, choice.Label, PageWorkflow.ForPage(choice.Value)));
        foreach (var video in TutorialLinks.ForPage(choice.Value)) Action(header, "▶ " + video.Title, () => desktop.OpenDocument(video.Url.AbsoluteUri));
        Action(header, "Help", () => HelpService.Open(choice.Value));
        try
        {
            // Refreshed on every page change. It sits inside the try, so a failing licence read
            // shows as the page's error text.
            license.Text = store.LicenseState.Message;
            // Any key not matched here is taken as a module key and handed to Catalog.Get.
            layout.Children.Add(choice.Value switch
            {
                "dashboard" => Dashboard(),
                "documents" => Documents(),
                "calendar" => Calendar(),
                "subscription" => Owned(new SubscriptionPage((DeskStore)store, () => license.Text = store.LicenseState.Message, uri => desktop.OpenDocument(uri.AbsoluteUri))),
                "drive" => Owned(new DriveBackupPage((DeskStore)store, drive!, stopOffice, () => { SignedOut = true; Close(); })),
                "settings" => Settings(),
                "audit" => Table(store.AuditLog(), [("at", "Time (UTC)"), ("actor", "Account"), ("action", "Action"), ("record", "Record")]).Panel,
                _ => Records(Catalog.Get(choice.Value))
            });
        }
        catch (Exception cause) { layout.Children.Add(new TextBlock { Text = cause.Message, TextWrapping = TextWrapping.Wrap }); }
        // The header is always shown. Only the body below it can be replaced by an error message.
        page.Content = layout;
    }
    /// <summary>
    /// Registers the element as the page lifetime, replacing the slot Show has just cleared, and
    /// wraps it for scrolling.
    /// </summary>
    private UIElement Owned<T>(T element) where T : UIElement, IDisposable
    {
        pageLifetime = element;
        return new ScrollViewer { Content = element, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>
    /// Divides hundredths by 100, so 150050 shows as ₹1,500.50. A null value converts to 0 and
    /// shows ₹0.00.
    /// </summary>
    private static string Rupees(object? hundredths) => "₹" + (Convert.ToDecimal(hundredths, CultureInfo.InvariantCulture) / 100m).ToString("N2", India);
    private UIElement Dashboard()
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = store.Firm, FontSize = 20 });
        panel.Children.Add(new TextBlock { Text = store.LicenseState.Message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 16) });
        var figures = new WrapPanel();
        panel.Children.Add(figures);
        // Keys such as Outstanding_INR hold hundredths of a rupee; the others are counts.
        foreach (var (key, value) in store.Dashboard())
            figures.Children.Add(new Border
            {
                BorderBrush = (System.Windows.Media.Brush)FindResource("LineBrush"), BorderThickness = new Thickness(1), Padding = new Thickness(16), Margin = new Thickness(0, 0, 12, 12), MinWidth = 180,
                Child = new StackPanel { Children = {
                    new TextBlock { Text = key.Replace("_INR", "").Replace('_', ' ') },
                    new TextBlock { Text = key.EndsWith("_INR", StringComparison.Ordinal) ? Rupees(value) : Convert.ToString(value, CultureInfo.InvariantCulture), FontSize = 22, FontWeight = FontWeights.SemiBold } } }
            });
        return panel;
    }

    /// <summary>
    /// A grid with a column per key bound as [key], under search, filters and pages.
    /// </summary>
    private (DockPanel Panel, DataGrid Grid, RecordSearchFilters Filters, List<Dictionary<string, object?>> Rows) Table(List<Dictionary<string, object?>> rows, IEnumerable<(string Key, string Header)> columns, IEnumerable<string>? money = null, Panel? actions = null)
    {
        // Columns come only from the list passed in, so row keys without a column stay hidden.
        var grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single, CanUserAddRows = false };
        // "[key]" binds to each row dictionary's indexer. Keys listed in money get the rupee
        // converter.
        foreach (var (key, header) in columns)
            grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding("[" + key + "]") { Converter = money?.Contains(key) == true ? new RupeeColumn() : null } });
        // Gets the grid and the full row list. MatchingRows is the subset the filters leave, and
        // the CSV export uses it.
        var filters = new RecordSearchFilters(grid, rows);
        var panel = new DockPanel();
        // The actions sit on top, the filters below them, and the grid, added last, fills the
        // remaining space.
        if (actions is not null) { DockPanel.SetDock(actions, Dock.Top); panel.Children.Add(actions); }
        DockPanel.SetDock(filters, Dock.Top); panel.Children.Add(filters);
        panel.Children.Add(grid);
        return (panel, grid, filters, rows);
    }
    /// <summary>
    /// One-way only, because the grids are read-only. An empty cell stays empty instead of showing
    /// ₹0.00.
    /// </summary>
    private sealed class RupeeColumn : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is null ? null : Rupees(value);
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
    }

    private UIElement Records(Module module)
    {
        // Owners get Edit on every module; everyone else gets the level stored for this module.
        var owner = store.Current!.Role == LocalRole.Owner;
        var access = store.GetModuleAccess();
        var level = owner ? ModuleAccess.Edit : access.GetValueOrDefault(module.Key);
        var actions = new WrapPanel();
        // The ID column comes first, and fields of kind "money" show in rupees.
        var table = Table(store.List(module.Key), module.Fields.Select(f => (f.Key, f.Label)).Prepend(("id", "ID")), module.Fields.Where(f => f.Kind == "money").Select(f => f.Key), actions);
        // Rebuilds the whole page, so the list, filters and buttons reflect the store after a save
        // or conversion.
        void Reload() => Show(new(module.Key, module.Title));
        // Throws an ArgumentException whose message Run shows when no row is chosen.
        Dictionary<string, object?> Selected() => table.Grid.SelectedItem as Dictionary<string, object?> ?? throw new ArgumentException("Select a record first.");
        void Open(Dictionary<string, object?>? row, bool readOnly)
        {
            // A null id marks a new record for Add; otherwise the selected row's id is passed to
            // Save.
            var id = row is null ? (long?)null : Convert.ToInt64(row["id"], CultureInfo.InvariantCulture);
            var dialog = new RecordDialog(store, module, row, readOnly) { Owner = this, OnSave = values => store.Save(module.Key, id, values!) };
            if (dialog.ShowDialog() == true) Reload();
        }
        // Add needs Add access and Edit needs Edit access. View is always enabled, and Export CSV
        // below also needs Edit.
        Action(actions, "Add", () => Open(null, false), level >= ModuleAccess.Add);
        Action(actions, "Edit", () => Open(Selected(), false), level >= ModuleAccess.Edit);
        Action(actions, "View", () => Open(Selected(), true));
        Action(actions, "Export CSV", () =>
        {
            // Commits typed filter text before checking it, so the export matches what the grid is
            // about to show.
            table.Filters.CommitFilters();
            if (!table.Filters.IsValid) throw new ArgumentException("Correct the date filter before exporting.");
            // Suggests the module key followed by today's date in yyyy-MM-dd. Cancelling the
            // dialog ends the export quietly.
            if (desktop.SaveFile(module.Key + "-" + DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".csv", "CSV files|*.csv") is not { } path) return;
            // Every row when nothing is filtered out; otherwise exactly the filtered selection.
            if (table.Filters.MatchingRows.Count == table.Rows.Count) store.ExportCsv(module.Key, path);
            else store.ExportCsv(module.Key, path, table.Filters.MatchingRows.Select(row => Convert.ToInt64(row["id"], CultureInfo.InvariantCulture)).ToArray());
            // Reports the filtered count, which equals the full count when nothing was filtered
            // out.
            desktop.Inform($"Exported {table.Filters.MatchingRows.Count} records.", "Export CSV");
        }, level >= ModuleAccess.Edit);
        // Only inquiries can be converted. Non-owners need Edit on inquiries and Add on clients.
        if (module.Key == "inquiries")
            Action(actions, "Convert to client", () =>
            {
                var row = Selected();
                // The row's version goes to the store together with its id, as read when the list
                // was loaded.
                var (id, version) = (Convert.ToInt64(row["id"], CultureInfo.InvariantCulture), Convert.ToInt64(row["version"], CultureInfo.InvariantCulture));
                long client;
                // The first attempt does not force a new client. Only the duplicate-match
                // exception, recognised by its message prefix, leads to the question and a forced
                // retry; any other error goes to Run.
                try { client = store.ConvertInquiry(id, version, false); }
                catch (InvalidOperationException match) when (match.Message.StartsWith("Possible existing client match", StringComparison.Ordinal))
                {
                    if (!desktop.Confirm(match.Message + "\n\nCreate a new client anyway?", "Possible duplicate client")) return;
                    client = store.ConvertInquiry(id, version, true);
                }
                desktop.Inform($"The inquiry is linked to client #{client}.", "Convert to client");
                Reload();
            }, owner || (level >= ModuleAccess.Edit && access.GetValueOrDefault("clients") >= ModuleAccess.Add));
        return table.Panel;
    }

    private UIElement Documents()
    {
        var owner = store.Current!.Role == LocalRole.Owner;
        var actions = new WrapPanel();
        var table = Table(store.Documents(), [("id", "ID"), ("case_id", "Case"), ("name", "Document"), ("created", "Imported (UTC)")], actions: actions);
        Action(actions, "Import document", () =>
        {
            if (desktop.OpenFile("Import document", "Documents|*.pdf;*.doc;*.docx;*.xls;*.xlsx;*.ppt;*.pptx;*.txt;*.rtf;*.csv;*.jpg;*.jpeg;*.png;*.tif;*.tiff;*.odt;*.ods") is not { } path) return;
            // Each case becomes a choice whose value is its id as text, which is parsed back to a
            // long after picking.
            var cases = store.List("cases").Select(row => new Choice(Convert.ToString(row["id"], CultureInfo.InvariantCulture)!, RecordDialog.Label("cases", row))).ToArray();
            if (Pick("Link the document to a case", cases) is not { } caseId) return;
            store.ImportDocument(long.Parse(caseId, CultureInfo.InvariantCulture), path);
            // Rebuilds the page so the new document shows in the list.
            Show(new("documents", "Documents"));
        }, owner || store.GetModuleAccess().GetValueOrDefault("documents") >= ModuleAccess.Add);
        Action(actions, "Open", () =>
        {
            var row = table.Grid.SelectedItem as Dictionary<string, object?> ?? throw new ArgumentException("Select a document first.");
            // Opens the path CreateDocumentViewCopy returns, so the program that opens it works on
            // that copy.
            desktop.OpenDocument(store.CreateDocumentViewCopy(Convert.ToInt64(row["id"], CultureInfo.InvariantCulture)));
        });
        return table.Panel;
    }
    /// <summary>
    /// Returns the chosen item's Value, or null on Cancel. OK does nothing until an item is chosen,
    /// so typed text that matches no item cannot be accepted.
    /// </summary>
    private string? Pick(string title, Choice[] choices)
    {
        var dialog = new Window { Title = title, Owner = this, Width = 520, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        dialog.SetResourceReference(StyleProperty, typeof(Window));
        // The dialog has no Height, so FitContent sizes it to its content within the work area.
        DialogLayout.FitContent(dialog);
        var list = new ComboBox { ItemsSource = choices, DisplayMemberPath = nameof(Choice.Label), SelectedValuePath = nameof(Choice.Value), IsEditable = true, IsTextSearchEnabled = true };
        var ok = new Button { Content = "OK", IsDefault = true, Margin = new Thickness(0, 12, 8, 0) };
        ok.Click += (_, _) => { if (list.SelectedValue is not null) dialog.DialogResult = true; };
        dialog.Content = new StackPanel { Margin = new Thickness(20), Children = { new TextBlock { Text = title }, list, new StackPanel { Orientation = Orientation.Horizontal, Children = { ok, new Button { Content = "Cancel", IsCancel = true, Margin = new Thickness(0, 12, 0, 0) } } } } };
        return dialog.ShowDialog() == true ? (string)list.SelectedValue : null;
    }

    /// <summary>
    /// Reminders are reshaped into dictionaries so Table's "[key]" bindings work. The id is kept in
    /// each row but gets no column.
    /// </summary>
    private UIElement Calendar() => Table(store.Reminders().Select(r => new Dictionary<string, object?> { ["date"] = r.Date, ["kind"] = r.Kind, ["title"] = r.Title, ["detail"] = r.Detail, ["module"] = r.Module, ["id"] = r.RecordId }).ToList(),
        [("date", "Date"), ("kind", "Reminder"), ("title", "Title"), ("detail", "Details"), ("module", "Page")]).Panel;

    private UIElement Settings()
    {
        var stack = new StackPanel { MaxWidth = 900, HorizontalAlignment = HorizontalAlignment.Left };
        void Heading(string text) => stack.Children.Add(new TextBlock { Text = text, FontSize = 19, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 18, 0, 8) });
        Heading("Firm");
        var firm = new TextBox { Text = store.Firm };
        stack.Children.Add(firm);
        // Rebuilds the title in the constructor's format so the new name shows at once.
        Action(stack, "Save firm name", () => { store.SetFirm(firm.Text); Title = store.Firm + " • NextGen LegalDesk • v" + App.DisplayVersion; desktop.Inform("Firm name saved.", "Settings"); });
        Heading("Registration profile");
        var profile = new FirmProfileForm(store.Profile);
        stack.Children.Add(profile);
        Action(stack, "Save registration profile", () => { store.SaveProfile(profile.Value); desktop.Inform("Registration profile saved.", "Settings"); });
        Users(stack, Heading);
        // Host settings appear only on the host's own store.
        if (store is DeskStore host) HostSettings(host, stack, Heading);
        return new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    private void Users(StackPanel stack, Action<string> heading)
    {
        heading("Users and permissions");
        var users = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single, MaxHeight = 260, CanUserAddRows = false };
        foreach (var (key, header) in new[] { ("username", "Username"), ("role", "Role"), ("active", "Active (1 = yes)") }) users.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding("[" + key + "]") });
        // Reloads from the store after every change. The new item list clears the selection, so an
        // action then needs the user selected again.
        void Load() => users.ItemsSource = store.Users();
        Load();
        stack.Children.Add(users);
        var roles = Enum.GetValues<LocalRole>();
        var add = new WrapPanel();
        // New users default to Staff.
        var name = new TextBox { Width = 200 }; var password = new PasswordBox { Width = 200 }; var newRole = new ComboBox { ItemsSource = roles, SelectedItem = LocalRole.Staff, Width = 110 };
        add.Children.Add(new TextBlock { Text = "New user ", VerticalAlignment = VerticalAlignment.Center }); add.Children.Add(name);
        add.Children.Add(new TextBlock { Text = " password (12–256 characters) ", VerticalAlignment = VerticalAlignment.Center }); add.Children.Add(password); add.Children.Add(newRole);
        stack.Children.Add(add);
        // The boxes are cleared only after AddUser succeeds, so a rejected entry keeps its input
        // for correction.
        Action(stack, "Add user", () => { store.AddUser(name.Text, password.Password, (LocalRole)newRole.SelectedItem); name.Clear(); password.Clear(); Load(); });
        long Selected() => users.SelectedItem is Dictionary<string, object?> row ? Convert.ToInt64(row["id"], CultureInfo.InvariantCulture) : throw new ArgumentException("Select a user first.");
        var edit = new WrapPanel();
        var role = new ComboBox { ItemsSource = roles, Width = 110 };
        var active = new CheckBox { Content = "Active", Margin = new Thickness(8, 0, 8, 0) };
        var local = new CheckBox { Content = "This computer" }; var lan = new CheckBox { Content = "Office LAN", Margin = new Thickness(8, 0, 8, 0) }; var vpn = new CheckBox { Content = "VPN" };
        foreach (var control in new FrameworkElement[] { role, active, local, lan, vpn }) { control.VerticalAlignment = VerticalAlignment.Center; edit.Children.Add(control); }
        stack.Children.Add(edit);
        var modules = new StackPanel();
        var levels = new Dictionary<string, ComboBox>();
        // Fills the edit row from the selected user's role, active flag and computer access, and
        // rebuilds the module list for that user.
        users.SelectionChanged += (_, _) => Run(() =>
        {
            // Stops here when the grid has no selection, such as right after a reload.
            if (users.SelectedItem is not Dictionary<string, object?> row) return;
            var id = Selected();
            var access = store.GetUserAccess(id);
            (role.SelectedItem, active.IsChecked, local.IsChecked, lan.IsChecked, vpn.IsChecked) = (Enum.Parse<LocalRole>(Convert.ToString(row["role"])!), Convert.ToInt64(row["active"], CultureInfo.InvariantCulture) == 1, access.Local, access.Lan, access.Vpn);
            // Owner access cannot be limited by module, so only staff and viewers get this list.
            modules.Children.Clear(); levels.Clear();
            // The list is cleared before this return, so an owner shows an empty module list and
            // Save module access sends no levels.
            if ((LocalRole)role.SelectedItem == LocalRole.Owner) return;
            foreach (var (module, level) in store.GetModuleAccess(id))
            {
                // One combo per module, kept in levels so Save module access reads every module's
                // choice.
                var choice = new ComboBox { ItemsSource = Enum.GetValues<ModuleAccess>(), SelectedItem = level, Width = 110 };
                levels[module] = choice;
                modules.Children.Add(new WrapPanel { Children = { new TextBlock { Text = module, Width = 160, VerticalAlignment = VerticalAlignment.Center }, choice } });
            }
        });
        var buttons = new WrapPanel();
        stack.Children.Add(buttons);
        // An empty role throws before anything is sent. Saving reloads the grid, which clears the
        // selection.
        Action(buttons, "Save role and access", () => { store.SetUserPermissions(Selected(), (LocalRole)(role.SelectedItem ?? throw new ArgumentException("Choose a role.")), active.IsChecked == true, new UserAccess(local.IsChecked == true, lan.IsChecked == true, vpn.IsChecked == true)); Load(); });
        // The selection is read before asking, so a missing user fails without showing the
        // question.
        Action(buttons, "Disable user", () => { var id = Selected(); if (desktop.Confirm("Disable this account? It can no longer sign in.", "Disable user")) { store.DisableUser(id); Load(); } });
        var reset = new PasswordBox { Width = 200 };
        buttons.Children.Add(reset);
        Action(buttons, "Reset password", () => { store.ResetPassword(Selected(), reset.Password); reset.Clear(); desktop.Inform("Password reset.", "Users"); });
        stack.Children.Add(new TextBlock { Text = "Module access (staff and viewers)", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 4) });
        stack.Children.Add(modules);
        // Sends the levels of the list built for the selected user, since the list is rebuilt on
        // each selection change.
        Action(stack, "Save module access", () => { store.SetModuleAccess(Selected(), levels.ToDictionary(pair => pair.Key, pair => (ModuleAccess)pair.Value.SelectedItem)); desktop.Inform("Module access saved.", "Users"); });
    }

    private void HostSettings(DeskStore host, StackPanel stack, Action<string> heading)
    {
        heading("Workspace access");
        var policy = host.GetAccessPolicy();
        // The list follows WorkspaceAccessMode's order, so the index converts straight to the mode
        // and back.
        var mode = new ComboBox { ItemsSource = new[] { "Individual computer only", "Multiple users on office LAN / Wi-Fi", "Office LAN + outside access through private VPN" }, SelectedIndex = (int)policy.Mode };
        var subnets = new TextBox { Text = string.Join(", ", policy.VpnSubnets), ToolTip = "Example: 10.20.0.0/24" };
        stack.Children.Add(mode);
        stack.Children.Add(new TextBlock { Text = "Allowed VPN client subnets (comma-separated private CIDRs)" });
        stack.Children.Add(subnets);
        Action(stack, "Apply workspace access", () =>
        {
            // Subnets are split on commas, trimmed, and empty entries dropped; checking them is
            // left to SetAccessPolicy.
            host.SetAccessPolicy(new WorkspaceAccessPolicy((WorkspaceAccessMode)mode.SelectedIndex, subnets.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)));
            desktop.Inform("Workspace access saved. The office host for staff computers starts at the next sign-in when LAN or VPN access is on.", "Workspace access");
        });
        Action(stack, "Save office pairing file", () =>
        {
            // Null until the office host is running, so this throws with instructions instead of
            // writing an empty file.
            var current = pairing() ?? throw new InvalidOperationException("The office host is not running. Choose LAN or VPN access and sign in again.");
            if (desktop.SaveFile("LegalDesk-office-pairing.json", "Office pairing|*.json") is { } path) File.WriteAllText(path, JsonSerializer.Serialize(current));
        });
        heading("Licence and registration");
        // Updates the sidebar licence text as well as showing the new state.
        Action(stack, "Import licence file", () => { if (desktop.OpenFile("Import licence file", "Licence|*.json") is { } path) { host.ImportLicense(path); license.Text = host.LicenseState.Message; desktop.Inform(host.LicenseState.Message, "Licence"); } });
        var server = new TextBox { Text = host.Registration.ServerAddress, ToolTip = "https://registration.example.com" };
        stack.Children.Add(new TextBlock { Text = "Registration server address" });
        stack.Children.Add(server);
        Action(stack, "Save registration server", () => { host.ConfigureRegistrationServer(server.Text); desktop.Inform("Registration server saved.", "Registration"); });
        var consent = new CheckBox { Content = new TextBlock { Text = "I consent to sending the firm's registration profile and this installation's device code to the registration server.", TextWrapping = TextWrapping.Wrap } };
        stack.Children.Add(consent);
        var submit = new Button { Content = "Submit registration", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 8) };
        // An async handler wrapped in RunAsync, so a failed submission shows as a warning. The
        // consent box is passed on as it stands.
        submit.Click += async (_, _) => await RunAsync(async () => { await host.SubmitRegistrationAsync(consent.IsChecked == true); desktop.Inform("Registration " + host.Registration.Status + ": " + host.Registration.RegistrationId, "Registration"); });
        stack.Children.Add(submit);
        heading("Backup and restore");
        // Taken when the settings page is built, not at each click, so every suggested backup name
        // from this page carries the same yyyyMMdd-HHmm stamp.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture);
        Action(stack, "Back up now", () => { if (desktop.SaveFile("LegalDesk-backup-" + stamp + ".zip", "Backup|*.zip") is { } path) { host.Backup(path); desktop.Inform("Backup saved.", "Backup"); } });
        Action(stack, "Encrypted backup", () =>
        {
            // The key comes first, then the file. Cancelling either one ends the step without
            // saving anything.
            var key = new ManualBackupKeyWindow(this, create: true);
            if (key.ShowDialog() != true || desktop.SaveFile("LegalDesk-backup-" + stamp + ".ngldb", "Encrypted backup|*.ngldb") is not { } path) return;
            host.BackupEncrypted(path, key.RecoveryKey);
            desktop.Inform("Encrypted backup saved. Keep its recovery key outside this computer.", "Backup");
        });
        Action(stack, "Restore a backup", () =>
        {
            if (desktop.OpenFile("Restore a backup", "Backups|*.zip;*.ngldb") is not { } path) return;
            if (!desktop.Confirm("Replace this firm's records with the backup? The current data is kept aside, and everyone signs in again.", "Restore")) return;
            // The extension decides, ignoring case, whether the file goes to the encrypted or the
            // plain restore.
            if (path.EndsWith(".ngldb", StringComparison.OrdinalIgnoreCase))
            {
                var key = new ManualBackupKeyWindow(this, create: false);
                if (key.ShowDialog() != true) return;
                host.RestoreEncrypted(path, key.RecoveryKey);
            }
            else host.Restore(path);
            // Closes as a sign-out, so the caller shows the sign-in window and the account signs
            // in again against the restored records.
            SignedOut = true;
            Close();
        });
        heading("Workspace setup");
        Action(stack, "Change workspace setup", () =>
        {
            // Starts the setup from the live access policy, so reopening the workspace keeps the
            // current access choice unless it is changed.
            var window = new ConnectionWindow(connection with { InitialPolicy = host.GetAccessPolicy() }) { Owner = this };
            if (window.ShowDialog() != true || window.Selection is null) return;
            // SignedOut stays false, so closing does not log out. The caller saves this connection
            // and reopens with it.
            NewConnection = window.Selection;
            Close();
        });
    }
}
