using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using LegalDesk.Core;
using LegalDesk.Host;

namespace LegalDesk.App;

/// <summary>
/// The program's start: the workspace choice, first-run registration or sign-in, the office host
/// on a LAN or VPN firm host, then the main window until the program closes.
/// </summary>
public sealed class App : Application
{
    /// <summary>
    /// The version CreateCloudArchive records in cloud backups.
    /// </summary>
    public const string DisplayVersion = "1.5.0";
    private static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LegalDesk", "data");
    /// <summary>
    /// Beside the data folder, like its .licensing and .cloud siblings. Its Database part is
    /// already DPAPI-protected.
    /// </summary>
    private static readonly string ConnectionFile = Data + ".connection.json";
    private readonly DesktopInteraction desktop = new();

    [STAThread]
    public static int Main(string[] args)
    {
        // The Windows task from BackupTaskRegistration.CreateTaskXml starts the program this way;
        // no window opens.
        if (args.Length == 2 && args[0] == "--scheduled-backup") return BackupTaskRegistration.RunAsync(args[1]).GetAwaiter().GetResult();
        var app = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var paper = new SolidColorBrush(Color.FromRgb(0xFB, 0xF8, 0xF1));
        app.Resources["PaperBrush"] = paper;
        app.Resources["LineBrush"] = new SolidColorBrush(Color.FromRgb(0xD6, 0xCF, 0xC0));
        // A blank placeholder in the banner's proportions until the brand artwork is supplied.
        app.Resources["BrandBanner"] = new DrawingImage(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 360, 48))));
        app.Resources[typeof(Window)] = new Style(typeof(Window)) { Setters = { new Setter(Window.BackgroundProperty, paper), new Setter(Window.FontSizeProperty, 14.0) } };
        return app.Run();
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        HelpService.Register();
        try { await RunAsync(); Shutdown(0); }
        catch (Exception cause) { MessageBox.Show(cause.Message, "LegalDesk", MessageBoxButton.OK, MessageBoxImage.Error); Shutdown(1); }
    }

    private static DesktopConnection? Choose(DesktopConnection? previous)
    {
        var window = new ConnectionWindow(previous);
        if (window.ShowDialog() != true || window.Selection is null) return null;
        Save(window.Selection);
        return window.Selection;
    }
    private static void Save(DesktopConnection connection)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConnectionFile)!);
        File.WriteAllText(ConnectionFile + ".tmp", JsonSerializer.Serialize(connection));
        File.Move(ConnectionFile + ".tmp", ConnectionFile, true);
    }

    private async Task RunAsync()
    {
        // First run, or cancelling the setup, ends the program.
        var connection = File.Exists(ConnectionFile) ? JsonSerializer.Deserialize<DesktopConnection>(File.ReadAllText(ConnectionFile)) : null;
        connection ??= Choose(null);
        while (connection is not null)
        {
            if (connection.Remote)
            {
                using var client = new OfficeClient(connection.Address, connection.CertificateSha256);
                connection = await SessionAsync(client, null, connection);
                continue;
            }
            DeskStore opened;
            // A saved workspace that cannot open (server down, wrong password, an empty database not
            // initialized) goes back to its setup, as the first run does; cancelling ends the program.
            try { opened = new DeskStore(Data, connection.Database?.Open() ?? new DatabaseOptions()); }
            catch (Exception cause) { MessageBox.Show(cause.Message, "LegalDesk", MessageBoxButton.OK, MessageBoxImage.Error); connection = Choose(connection); continue; }
            using var store = opened;
            if (store.NeedsSetup)
            {
                var verification = new GoogleVerificationWindow(store.DeviceCode, Data + ".licensing", allowExisting: true);
                var verified = verification.ShowDialog() == true;
                if (verified && verification.Proof.ValueKind == JsonValueKind.Undefined)
                {
                    // "Connect to an existing firm host": this computer becomes a staff computer.
                    connection = Choose(new DesktopConnection(true));
                    continue;
                }
                if (verified)
                    try { await ExistingFirmRecoveryWindow.FirstRunAsync(store, verification); }
                    catch (Exception cause) { MessageBox.Show(cause.Message, "Firm registration", MessageBoxButton.OK, MessageBoxImage.Warning); }
                // Closed or not completed: LoginWindow's local setup creates the firm.
            }
            connection = await SessionAsync(store, store, connection);
        }
    }

    /// <summary>
    /// Sign-in and the main window until the program closes (null) or the workspace setup changes
    /// (the new connection). Sign out returns to the sign-in window.
    /// </summary>
    private async Task<DesktopConnection?> SessionAsync(IDeskService store, DeskStore? host, DesktopConnection connection)
    {
        OfficeHost? office = null;
        // Store calls from staff computers run one at a time on the UI thread, like the desktop's own.
        Task<object?> Dispatch(Func<object?> call) => Dispatcher.InvokeAsync(call).Task;
        async Task StopOffice() { if (office is not null) { await office.DisposeAsync(); office = null; } }
        using var drive = host is null ? null : new DriveBackupCoordinator(host);
        try
        {
            while (true)
            {
                if (store.Current is null && new LoginWindow(store).ShowDialog() != true) return null;
                // The owner must sign in to apply host settings chosen in the workspace setup.
                if (host is not null && store.Current!.Role == LocalRole.Owner && connection.InitialPolicy is { } policy)
                {
                    host.SetAccessPolicy(policy);
                    Save(connection = connection with { InitialPolicy = null });
                }
                if (host is not null && office is null && host.NetworkPolicy.Mode != WorkspaceAccessMode.Local)
                    try { office = await OfficeHost.StartAsync(host, connection.HostAddress, connection.HostPrefixLength, Dispatch); }
                    catch (Exception cause) { MessageBox.Show("Staff computers cannot connect until this is fixed: " + cause.Message, "Office host", MessageBoxButton.OK, MessageBoxImage.Warning); }
                var main = new MainWindow(store, desktop, connection, drive, () => office?.Pairing, StopOffice);
                var closed = new TaskCompletionSource();
                main.Closed += (_, _) => closed.SetResult();
                MainWindow = main;
                main.Show();
                await closed.Task;
                if (main.NewConnection is not null) { Save(main.NewConnection); return main.NewConnection; }
                if (!main.SignedOut) return null;
            }
        }
        finally { await StopOffice(); }
    }
}
