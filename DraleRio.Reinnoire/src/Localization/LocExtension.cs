/*
 * Lets XAML write a localized string as a markup extension that builds a OneWay Binding to
 * LocalizationSource.Instance.Version. The binding uses LocConverter with the key as its
 * parameter. The Binding's own ProvideValue result is returned, so WPF gets a live binding rather
 * than a fixed string.
 */
using System.Windows.Data;
using System.Windows.Markup;

namespace DraleRio.Reinnoire.Localization;

/// <summary>
/// The XAML entry point: <c>{loc:Loc some.key}</c> (or <c>{loc:Loc Key="some.key"}</c>) on any
/// string property. Resolves to a Binding against LocalizationSource.Version so the view
/// re-reads the moment the language changes, with no per-control wiring.
/// </summary>
public sealed class LocExtension : MarkupExtension
{
    public LocExtension() { }

    public LocExtension(string key) => Key = key;

    /// <summary>
    /// Maps the positional constructor argument to Key, so both XAML forms set the same property.
    /// </summary>
    [ConstructorArgument("key")]
    public string Key { get; set; } = "";

    public override object ProvideValue(IServiceProvider serviceProvider)
        => new Binding("Version")
        {
            Source = LocalizationSource.Instance,
            Mode = BindingMode.OneWay,
            Converter = LocConverter.Instance,
            ConverterParameter = Key
        }.ProvideValue(serviceProvider);
}
