/*
 * Builds the database settings panel in code, starting from the earlier settings and reading the
 * controls only when asked. The constructor ends by capturing every control in one read closure.
 * Value calls it and returns null for SQLite, or validated and protected options for a server
 * engine. The Test connection button calls the same closure and writes either the result or the
 * error into the status line. The server fields collapse while SQLite is chosen and reappear on
 * every change of engine.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using LegalDesk.Core;
using Microsoft.Win32;

namespace LegalDesk.App;

/// <summary>
/// The firm host's database engine and server settings. SQLite needs none of them, so the server
/// fields show only for the server engines.
/// </summary>
public sealed class DatabaseSetupPanel : StackPanel
{
    /// <summary>
    /// Reads the controls as they are at the moment of each call. Value and the test button share
    /// it, so both see the same parsing, and both get the ArgumentException for a bad port.
    /// </summary>
    private readonly Func<DatabaseOptions> read;

    /// <summary>
    /// Null for the included SQLite database; otherwise the validated options, DPAPI-protected.
    /// Invalid input throws, and the caller shows the message.
    /// </summary>
    public DatabaseConfiguration? Value => read() is { Provider: not DatabaseProvider.SQLite } options ? DatabaseConfiguration.Protect(options.Validate()) : null;

    public DatabaseSetupPanel(DatabaseConfiguration? previous)
    {
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) };
        // Stays at the defaults when the earlier settings fail to open, so the fields below still
        // get their values.
        DatabaseOptions start;
        // Settings protected by another Windows account, or edited by hand, cannot be opened;
        // the panel then starts from the defaults and says why.
        try { start = previous?.Open() ?? new DatabaseOptions(); }
        catch (Exception cause) when (cause is CryptographicException or InvalidDataException or ArgumentException or JsonException or FormatException) { start = new DatabaseOptions(); status.Text = cause.Message; }
        Children.Add(new TextBlock { Text = "Database engine", Margin = new Thickness(0, 12, 0, 4) });
        // In DatabaseProvider's order, so the index is the enum value.
        var engine = new ComboBox { ItemsSource = new[] { "SQLite on this computer (included)", "Microsoft SQL Server", "MySQL 8", "PostgreSQL" }, SelectedIndex = (int)start.Provider };
        Children.Add(engine);
        var server = new StackPanel();
        Children.Add(server);
        // Puts a label and its box into the server panel, so every field made this way hides
        // together with that panel.
        TextBox Field(string label, string text) { server.Children.Add(new TextBlock { Text = label }); var box = new TextBox { Text = text }; server.Children.Add(box); return box; }
        var host = Field("Server (hostname or private IP; SQL Server named instances use host\\instance)", start.Server);
        // A stored port of 0 means the engine's default and shows as blank; read turns a blank
        // back into 0.
        var port = Field("Port (blank for the engine's default)", start.Port == 0 ? "" : start.Port.ToString(CultureInfo.InvariantCulture));
        var database = Field("Database name", start.Database);
        var username = Field("Database account", start.Username);
        server.Children.Add(new TextBlock { Text = "Password" });
        var password = new PasswordBox { Password = start.Password };
        server.Children.Add(password);
        var windows = new CheckBox { Content = "Use Windows authentication (SQL Server)", IsChecked = start.WindowsAuthentication };
        var unverified = new CheckBox { Content = "Allow an unverified connection to a server on this computer", IsChecked = start.AllowUnverifiedLocalConnection };
        server.Children.Add(windows);
        server.Children.Add(unverified);
        var authority = Field("Certificate authority file (optional, MySQL and PostgreSQL)", start.CertificateAuthorityFile);
        var browse = new Button { Content = "Choose certificate authority file", HorizontalAlignment = HorizontalAlignment.Left };
        browse.Click += (_, _) => { var dialog = new OpenFileDialog { Filter = "Certificates|*.pem;*.crt;*.cer|All files|*.*" }; if (dialog.ShowDialog() == true) authority.Text = dialog.FileName; };
        server.Children.Add(browse);
        var initialize = new CheckBox { Content = "Initialize an empty database (creates the LegalDesk tables)", IsChecked = start.InitializeEmptyDatabase, Margin = new Thickness(0, 8, 0, 0) };
        server.Children.Add(initialize);
        var test = new Button { Content = "Test connection", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
        server.Children.Add(test);
        Children.Add(status);
        // NumberStyles.None accepts digits only. "1433" gives 1433, while " +1433", "1,433" or a
        // number too large for int fail TryParse and throw the message the caller shows.
        read = () => new DatabaseOptions((DatabaseProvider)engine.SelectedIndex, host.Text.Trim(),
            port.Text.Trim().Length == 0 ? 0 : int.TryParse(port.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var number) ? number : throw new ArgumentException("Enter a valid port or leave it blank."),
            database.Text.Trim(), username.Text.Trim(), password.Password, windows.IsChecked == true, unverified.IsChecked == true, authority.Text.Trim(), initialize.IsChecked == true);
        // Validate runs before TestConnection, so input errors and connection errors both land in
        // the status line instead of a dialog. The new text replaces any message about unreadable
        // earlier settings.
        test.Click += (_, _) => { try { status.Text = read().Validate().TestConnection(); } catch (Exception cause) { status.Text = cause.Message; } };
        // Compares the index with SQLite's enum value, which works because the engine list follows
        // DatabaseProvider's order.
        void Refresh() => server.Visibility = engine.SelectedIndex == (int)DatabaseProvider.SQLite ? Visibility.Collapsed : Visibility.Visible;
        engine.SelectionChanged += (_, _) => Refresh();
        // Runs once at construction so the starting visibility matches the engine taken from the
        // earlier settings.
        Refresh();
    }
}
