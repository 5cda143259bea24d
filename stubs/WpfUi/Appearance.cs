/*
 * Stands in for WPF-UI's Wpf.Ui.Appearance (themes and accent colours), which is not served here.
 * Apply writes the accent colours and their brushes into the application's resources, where the
 * views' DynamicResource references pick them up.
 */
using System.Windows;
using System.Windows.Media;

namespace Wpf.Ui.Appearance;

public enum ApplicationTheme { Unknown, Dark, Light, HighContrast }

public static class ApplicationAccentColorManager
{
    public static void Apply(Color systemAccent, Color primaryAccent, Color secondaryAccent, Color tertiaryAccent)
    {
        var resources = Application.Current.Resources;
        resources["SystemAccentColor"] = systemAccent;
        resources["SystemAccentColorPrimary"] = primaryAccent;
        resources["SystemAccentColorSecondary"] = secondaryAccent;
        resources["SystemAccentColorTertiary"] = tertiaryAccent;
        resources["AccentFillColorDefaultBrush"] = Frozen(primaryAccent);
        resources["AccentTextFillColorPrimaryBrush"] = Frozen(secondaryAccent);
    }

    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
