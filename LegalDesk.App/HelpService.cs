/*
 * Gives every window F1 help. Register installs one class-level key handler, Topic maps the active
 * window to a topic name, Resolve turns that name into a CHM page, a loose HTML file or the index
 * page, and Open launches the CHM viewer or the default handler for the result.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;

namespace LegalDesk.App;

public static class HelpService
{
    /// <summary>
    /// Lets Register run its body only once per process.
    /// </summary>
    static bool registered;
    public static void Register()
    {
        if (registered) return; registered = true;
        // The preview event tunnels from the window down, so F1 is handled before any focused
        // control sees it. The F1 path passes preferChm false, so it opens loose HTML pages.
        EventManager.RegisterClassHandler(typeof(Window), Keyboard.PreviewKeyDownEvent, new KeyEventHandler((sender, args) => {
            if (args.Key != Key.F1) return; args.Handled = true;
            try { Open(Topic((Window)sender), false); } catch (Exception cause) { MessageBox.Show((Window)sender, cause.Message, "LegalDesk help"); }
        }));
    }
    /// <summary>
    /// MainWindow and RecordDialog supply their own topics, and other windows are matched by type
    /// name. An unknown window owned by MainWindow inherits the owner's topic, and anything else
    /// falls back to "index".
    /// </summary>
    public static string Topic(Window window) => window switch {
        MainWindow main => main.HelpTopic,
        RecordDialog dialog => dialog.HelpTopic,
        _ => window.GetType().Name switch {
            "GoogleVerificationWindow" or "GoogleRegistrationWindow" or "RegistrationWindow" => "registration",
            "ExistingFirmRecoveryWindow" => "recovery",
            "LoginWindow" or "PasswordRecoveryWindow" => "login",
            "ConnectionWindow" => "network",
            _ => window.Owner is MainWindow owner ? owner.HelpTopic : "index"
        }
    };
    public static string Resolve(string topic, bool preferChm = true)
    {
        // Allowing only lowercase letters and hyphens keeps dots and path separators out of the
        // file paths built below.
        if (!Regex.IsMatch(topic, "^[a-z-]+$")) throw new ArgumentException("Invalid help topic.");
        var directory = Path.Combine(AppContext.BaseDirectory, "Help");
        var chmPath = Path.Combine(directory, "NextGenLegalDesk.chm");
        // For example, topic "login" gives "...NextGenLegalDesk.chm::/login.html" when login.html
        // exists in Help, and the CHM's index page otherwise.
        var chm = preferChm && File.Exists(chmPath) ? chmPath + "::/" + (File.Exists(Path.Combine(directory, topic + ".html")) ? topic : "index") + ".html" : null;
        if (chm is not null) return chm;
        // Without a CHM the order is the topic page, then index.html, then an exception.
        var path = Path.Combine(directory, topic + ".html");
        if (File.Exists(path)) return path;
        var index = Path.Combine(directory, "index.html");
        if (File.Exists(index)) return index;
        throw new FileNotFoundException("The offline help package is missing. Install the complete LegalDesk release or ask your administrator to restore the Help folder.");
    }
    public static void Open(string topic = "index", bool preferChm = true)
    {
        var target = Resolve(topic, preferChm);
        // CHM targets are passed as an argument to hh.exe in the Windows folder, and anything else
        // opens with its default handler.
        if (target.Contains(".chm::/", StringComparison.OrdinalIgnoreCase))
            Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "hh.exe")) { UseShellExecute = true, ArgumentList = { target } });
        else Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
    }
}
