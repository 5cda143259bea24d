/*
 * Ignores the bound value and returns Localizer.L for the key passed as the converter parameter. A
 * missing or non-string parameter becomes the empty key. Conversion runs one way only.
 */
using DraleRio.Reinnoire.Core;
using System.Globalization;
using System.Windows.Data;

namespace DraleRio.Reinnoire.Localization;

/// <summary>
/// Converts the localization-source <c>Version</c> a <c>loc:Loc</c> binding reads into the
/// translated string for the converter parameter (the dotted key). Reading Version is what
/// subscribes the binding to language switches; the key itself never changes per instance.
/// </summary>
public sealed class LocConverter : IValueConverter
{
    public static LocConverter Instance { get; } = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Localizer.L(parameter as string ?? "");

    /// <summary>
    /// Loc bindings are OneWay, so WPF does not call this.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
