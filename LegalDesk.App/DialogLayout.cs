using System.Windows;

namespace LegalDesk.App;

public static class DialogLayout
{
    /// <summary>
    /// Keeps a window inside the screen's work area, so its buttons stay reachable on small or
    /// scaled screens; a window given no Height sizes to its content instead.
    /// </summary>
    public static void FitContent(Window window)
    {
        var area = SystemParameters.WorkArea;
        window.MaxWidth = area.Width;
        window.MaxHeight = area.Height;
        window.MinWidth = Math.Min(window.MinWidth, area.Width);
        window.MinHeight = Math.Min(window.MinHeight, area.Height);
        if (!double.IsNaN(window.Width)) window.Width = Math.Min(window.Width, area.Width);
        if (double.IsNaN(window.Height)) window.SizeToContent = SizeToContent.Height;
        else window.Height = Math.Min(window.Height, area.Height);
    }
}
