/*
 * Maps the application theme to a set of fixed green accent colours and passes them to WPF UI's
 * accent manager in one call.
 */
using System.Windows.Media;
using Wpf.Ui.Appearance;

namespace DraleRio.Reinnoire;

internal static class BrandTheme
{
    public static readonly System.Windows.Media.Color Primary      = System.Windows.Media.Color.FromRgb(0x2E, 0xD6, 0x2E);
    public static readonly System.Windows.Media.Color PrimaryD1    = System.Windows.Media.Color.FromRgb(0x2D, 0xA8, 0x29);
    public static readonly System.Windows.Media.Color PrimaryD2    = System.Windows.Media.Color.FromRgb(0x29, 0x7B, 0x23);
    public static readonly System.Windows.Media.Color PrimaryD3    = System.Windows.Media.Color.FromRgb(0x21, 0x50, 0x1B);
    public static readonly System.Windows.Media.Color PrimaryL1    = System.Windows.Media.Color.FromRgb(0x70, 0xE0, 0x61);
    public static readonly System.Windows.Media.Color CloudBlue    = System.Windows.Media.Color.FromRgb(0x0C, 0x7A, 0xE9);

    public static void Apply(ApplicationTheme theme)
    {
        // Unmatched themes, including high contrast, make no call, so whatever accents are already
        // set stay in effect.
        switch (theme)
        {
            case ApplicationTheme.Dark:
                // Dark pairs Primary with the lighter L1 shade, then reuses Primary before D1.
                ApplicationAccentColorManager.Apply(Primary, PrimaryL1, Primary, PrimaryD1);
                break;
            case ApplicationTheme.Light:
                // Light steps darker after Primary: D1, D2, then D3.
                ApplicationAccentColorManager.Apply(Primary, PrimaryD1, PrimaryD2, PrimaryD3);
                break;
        }
    }
}
