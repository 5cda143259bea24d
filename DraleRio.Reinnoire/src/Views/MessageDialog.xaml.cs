/*
 * Shows a themed modal, either a yes/no confirm or a one-button notice. Confirm and Show each
 * build a dialog through the private constructor, which fills the heading, body and glyph. They
 * then set button captions, appearance and the Enter/Escape roles, let Place attach the dialog to
 * an owner or float it on top, and block in ShowDialog. The only result is Confirmed, which the
 * two click handlers set before closing. IconFor is also used by the in-window overlay, so both
 * draw the same glyph and colour for each kind.
 */
using System.Windows;
using System.Windows.Controls;
using DraleRio.Reinnoire.Core.UI;
using DraleRio.Reinnoire.Services;
using Wpf.Ui.Controls;
using static DraleRio.Reinnoire.Core.Localizer;

namespace DraleRio.Reinnoire.Views;

/// <summary>Themed confirm / info modal. Replaces the native MessageBox
/// chrome with a themed FluentWindow. Use the static Confirm / Show helpers.</summary>
public partial class MessageDialog : FluentWindow
{
    public enum Kind { Information, Warning, Error, Question, Success }

    /// <summary>
    /// Stays false unless the primary button was clicked, so closing by the title-bar X or by
    /// Escape reads as a refusal.
    /// </summary>
    public bool Confirmed { get; private set; }

    private MessageDialog(string heading, string body, Kind kind)
    {
        InitializeComponent();
        Heading.Text = heading;
        Body.Text = body;
        // Kinds not named in IconFor, which here means Information, get the Info glyph with the
        // attention colour, the same colour Question uses.
        ApplyIcon(kind);
    }

    /// <summary>Glyph and colour resource for each kind. Public so the in-window overlay shows the
    /// same mapping.</summary>
    public static (SymbolRegular Glyph, string ColourResource) IconFor(Kind kind) => kind switch
    {
        Kind.Warning  => (SymbolRegular.Warning24,         "SystemFillColorCautionBrush"),
        Kind.Error    => (SymbolRegular.DismissCircle24,   "SystemFillColorCriticalBrush"),
        Kind.Question => (SymbolRegular.QuestionCircle24,  "SystemFillColorAttentionBrush"),
        Kind.Success  => (SymbolRegular.CheckmarkCircle24, "SystemFillColorSuccessBrush"),
        _             => (SymbolRegular.Info24,            "SystemFillColorAttentionBrush"),
    };

    private void ApplyIcon(Kind kind)
    {
        var (glyph, colourKey) = IconFor(kind);
        IconGlyph.Symbol = glyph;
        // Uses a resource reference rather than a fixed brush, so the glyph colour follows a theme
        // switch while the dialog is open.
        IconGlyph.SetResourceReference(IconElement.ForegroundProperty, colourKey);
    }

    // Both buttons just close the window with the right flag.
    private void PrimaryButton_Click(object sender, RoutedEventArgs e) { Confirmed = true;  Close(); }
    private void SecondaryButton_Click(object sender, RoutedEventArgs e) { Confirmed = false; Close(); }

    /// <summary>Two-button confirm. Returns true when the user explicitly chose the primary
    /// action. Closing the X counts as "cancel". When <paramref name="owner"/> is null the
    /// dialog stays on top and shows in the taskbar — used when the
    /// caller doesn&apos;t have a parent window to position against.</summary>
    public static bool Confirm(
        Window? owner,
        string heading,
        string body,
        string confirmText,
        Kind kind = Kind.Warning,
        ControlAppearance confirmAppearance = ControlAppearance.Caution,
        string? cancelText = null,
        // When true, Enter takes Continue and Escape takes Cancel. Leave it false whenever the
        // primary action is something the user should have to think about — signing, deleting,
        // revoking — so a reflexive Enter can never trigger it.
        bool primaryAsDefault = false,
        double width = 380)
    {
        // Width is set before ResizableWindow.Enable, which receives the same value.
        var dlg = new MessageDialog(heading, body, kind) { Width = width };
        ResizableWindow.Enable(dlg, width);
        dlg.PrimaryButton.Content = confirmText;
        dlg.PrimaryButton.Appearance = confirmAppearance;
        dlg.SecondaryButton.Content = cancelText ?? L("button.cancel");
        // Exactly one button is default. With primaryAsDefault false, Enter lands on the cancel
        // button, so Enter alone can never confirm.
        dlg.PrimaryButton.IsDefault = primaryAsDefault;
        dlg.SecondaryButton.IsDefault = !primaryAsDefault;
        // Both buttons close the window but only the primary sets Confirmed; the X therefore
        // reads as "cancel" too.
        dlg.SecondaryButton.IsCancel = true;
        dlg.Place(owner);
        dlg.ShowDialog();
        // ShowDialog has returned by now, so Confirmed holds the final answer. It is true only
        // after a primary click.
        return dlg.Confirmed;
    }

    /// <summary>Informational modal with a single close button: themed glyph, heading
    /// and body.</summary>
    public static void Show(
        Window? owner,
        string heading,
        string body,
        Kind kind = Kind.Error,
        string? closeText = null,
        double width = 420)
    {
        var dlg = new MessageDialog(heading, body, kind) { Width = width };
        ResizableWindow.Enable(dlg, width);
        // With the secondary button collapsed, the primary button is both default and cancel, so
        // Enter and Escape both just close the notice.
        dlg.SecondaryButton.Visibility = Visibility.Collapsed;
        dlg.PrimaryButton.Content = closeText ?? L("button.ok");
        dlg.PrimaryButton.Appearance = ControlAppearance.Primary;
        dlg.PrimaryButton.IsDefault = true;
        dlg.PrimaryButton.IsCancel = true;
        dlg.Place(owner);
        dlg.ShowDialog();
    }

    private void Place(Window? owner)
    {
        // With an owner, the dialog centres over it. Without one, it shows in the taskbar and
        // stays topmost so it cannot sit hidden behind other windows.
        if (owner is not null)
        {
            Owner = owner;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            // No owner — the dialog could open behind other windows, so push it to
            // the top to make sure the user actually sees it.
            ShowInTaskbar = true;
            Topmost = true;
        }
    }
}
