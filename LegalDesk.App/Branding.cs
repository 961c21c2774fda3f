/*
 * Builds a left-aligned, uniformly scaled brand banner image with an accessible name for screen
 * readers.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace LegalDesk.App;

/// <summary>Themed brand asset placement shared by desktop screens.</summary>
public static class Branding
{
    public static Image Banner(double width = 360)
    {
        var image = new Image
        {
            Width = width,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = new System.Windows.Thickness(0, 0, 0, 12),
        };
        // A resource reference, so the image follows a theme change that replaces BrandBanner.
        image.SetResourceReference(Image.SourceProperty, "BrandBanner");
        System.Windows.Automation.AutomationProperties.SetName(image, "NextGen LegalDesk");
        return image;
    }
}
