using System.Diagnostics;
using System.Windows;
using Microsoft.Win32;

namespace LegalDesk.App;

/// <summary>
/// The WPF side of IDesktopInteraction: file dialogs and message boxes owned by the active window,
/// and documents or links opened in their own program.
/// </summary>
public sealed class DesktopInteraction : IDesktopInteraction
{
    private static Window? Owner => Application.Current?.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive) ?? Application.Current?.MainWindow;

    public string? OpenFile(string title, string filter)
    {
        var dialog = new OpenFileDialog { Title = title, Filter = filter, CheckFileExists = true };
        return dialog.ShowDialog(Owner) == true ? dialog.FileName : null;
    }
    public string? SaveFile(string filename, string filter)
    {
        var dialog = new SaveFileDialog { FileName = filename, Filter = filter, OverwritePrompt = true };
        return dialog.ShowDialog(Owner) == true ? dialog.FileName : null;
    }
    public bool Confirm(string text, string title) => Show(text, title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
    public void Inform(string text, string title) => Show(text, title, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK);
    public void OpenDocument(string path) => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });

    /// <summary>
    /// MessageBox refuses a null owner, so an ownerless box is shown when no window is open.
    /// </summary>
    private static MessageBoxResult Show(string text, string title, MessageBoxButton buttons, MessageBoxImage image, MessageBoxResult preset) =>
        Owner is { } owner ? MessageBox.Show(owner, text, title, buttons, image, preset) : MessageBox.Show(text, title, buttons, image, preset);
}
