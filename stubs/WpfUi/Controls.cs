/*
 * Stands in for the WPF-UI library (namespace Wpf.Ui, XAML namespace
 * http://schemas.lepo.co/wpfui/2022/xaml), which is not served here. Each control is the nearest
 * plain WPF control with only the properties the program's XAML and code set.
 */
using System.Windows;
using System.Windows.Markup;
using WpfControls = System.Windows.Controls;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Appearance")]

namespace Wpf.Ui.Controls;

public enum ControlAppearance { Secondary, Primary, Caution }

public enum InfoBarSeverity { Informational, Success, Warning, Error }

/// <summary>A window; the title-bar extension is recorded but the system frame stays.</summary>
public class FluentWindow : Window
{
    public static readonly DependencyProperty ExtendsContentIntoTitleBarProperty = DependencyProperty.Register(
        nameof(ExtendsContentIntoTitleBar), typeof(bool), typeof(FluentWindow), new PropertyMetadata(false));

    public bool ExtendsContentIntoTitleBar
    {
        get => (bool)GetValue(ExtendsContentIntoTitleBarProperty);
        set => SetValue(ExtendsContentIntoTitleBarProperty, value);
    }
}

/// <summary>The title text as a label; the window's own frame carries the buttons.</summary>
public class TitleBar : WpfControls.Label
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(TitleBar), new PropertyMetadata("", (d, e) => ((TitleBar)d).Content = e.NewValue));

    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public bool ShowMinimize { get; set; } = true;
    public bool ShowMaximize { get; set; } = true;
}

/// <summary>A button whose Primary and Caution appearances take the theme's accent and caution brushes.</summary>
public class Button : WpfControls.Button
{
    public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(
        nameof(Appearance), typeof(ControlAppearance), typeof(Button),
        new PropertyMetadata(ControlAppearance.Secondary, (d, e) => ((Button)d).ApplyAppearance((ControlAppearance)e.NewValue)));

    public ControlAppearance Appearance
    {
        get => (ControlAppearance)GetValue(AppearanceProperty);
        set => SetValue(AppearanceProperty, value);
    }

    private void ApplyAppearance(ControlAppearance appearance)
    {
        if (appearance == ControlAppearance.Secondary)
            ClearValue(BackgroundProperty);
        else
            SetResourceReference(BackgroundProperty, appearance == ControlAppearance.Primary
                ? "AccentFillColorDefaultBrush" : "SystemFillColorCautionBrush");
    }
}

/// <summary>A borderless button that reads as a link.</summary>
public class HyperlinkButton : Button
{
    public HyperlinkButton()
    {
        BorderThickness = new Thickness(0);
        Background = System.Windows.Media.Brushes.Transparent;
        SetResourceReference(ForegroundProperty, "AccentTextFillColorPrimaryBrush");
        HorizontalAlignment = HorizontalAlignment.Left;
    }
}

/// <summary>A message line shown while open.</summary>
public class InfoBar : WpfControls.Label
{
    public static readonly DependencyProperty MessageProperty = DependencyProperty.Register(
        nameof(Message), typeof(string), typeof(InfoBar), new PropertyMetadata("", (d, e) => ((InfoBar)d).Content = e.NewValue));

    public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(
        nameof(IsOpen), typeof(bool), typeof(InfoBar),
        new PropertyMetadata(false, (d, e) => ((InfoBar)d).Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed));

    public string Message { get => (string)GetValue(MessageProperty); set => SetValue(MessageProperty, value); }
    public bool IsOpen { get => (bool)GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }
    public bool IsClosable { get; set; }
    public InfoBarSeverity Severity { get; set; }
}

/// <summary>
/// WPF's PasswordBox is sealed, so this wraps one, with a text box beside it that shows the
/// password while IsPasswordRevealed is true.
/// </summary>
public class PasswordBox : WpfControls.ContentControl
{
    public static readonly DependencyProperty IsPasswordRevealedProperty = DependencyProperty.Register(
        nameof(IsPasswordRevealed), typeof(bool), typeof(PasswordBox),
        new PropertyMetadata(false, (d, e) => ((PasswordBox)d).Reveal((bool)e.NewValue)));

    private readonly WpfControls.PasswordBox _box = new();
    private readonly WpfControls.TextBox _shown = new() { Visibility = Visibility.Collapsed };

    public PasswordBox()
    {
        Content = new WpfControls.Grid { Children = { _box, _shown } };
        _box.PasswordChanged += (_, _) => PasswordChanged?.Invoke(this, new RoutedEventArgs());
        _shown.TextChanged += (_, _) => { if (IsPasswordRevealed) _box.Password = _shown.Text; };
        Focusable = false;
    }

    public event RoutedEventHandler? PasswordChanged;

    public bool IsPasswordRevealed
    {
        get => (bool)GetValue(IsPasswordRevealedProperty);
        set => SetValue(IsPasswordRevealedProperty, value);
    }

    public string Password { get => _box.Password; set => _box.Password = value; }

    public new bool Focus() => IsPasswordRevealed ? _shown.Focus() : _box.Focus();

    private void Reveal(bool revealed)
    {
        _shown.Text = revealed ? _box.Password : "";
        _shown.Visibility = revealed ? Visibility.Visible : Visibility.Collapsed;
        _box.Visibility = revealed ? Visibility.Collapsed : Visibility.Visible;
    }
}

/// <summary>An indeterminate progress bar.</summary>
public class ProgressRing : WpfControls.ProgressBar
{
}

/// <summary>Base of the icons; its Foreground is the label's.</summary>
public abstract class IconElement : WpfControls.Label
{
    protected IconElement() => Padding = new Thickness(0);
}

/// <summary>A glyph of the Segoe MDL2 Assets font that Windows ships.</summary>
public class SymbolIcon : IconElement
{
    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
        nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
        new PropertyMetadata(SymbolRegular.Empty, (d, e) => ((SymbolIcon)d).Content = ((char)(SymbolRegular)e.NewValue).ToString()));

    public SymbolIcon() => FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets");

    public SymbolRegular Symbol { get => (SymbolRegular)GetValue(SymbolProperty); set => SetValue(SymbolProperty, value); }
}

/// <summary>The symbols the program names, as Segoe MDL2 Assets code points.</summary>
public enum SymbolRegular
{
    Empty = 0x20,
    Warning24 = 0xE7BA,
    DismissCircle24 = 0xEA39,
    QuestionCircle24 = 0xE9CE,
    CheckmarkCircle24 = 0xE930,
    Info24 = 0xE946,
    Shield24 = 0xEA18,
}
