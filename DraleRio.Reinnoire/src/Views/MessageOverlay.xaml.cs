/*
 * Runs a confirm prompt inside the main window. ConfirmAsync takes the semaphore, fills text,
 * glyph and buttons, records the focused element, creates a pending completion source and raises
 * Changed, so the shell's gate shows the overlay and calls OnShown to focus the default button. A
 * click, Enter or Escape calls Finish. Finish clears the pending source, raises Changed so the
 * gate hides the overlay, restores focus and only then completes the task. The awaiting caller
 * resumes, and its finally releases the semaphore for the next queued prompt.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using DraleRio.Reinnoire.Core;
using DraleRio.Reinnoire.Core.UI;
using Wpf.Ui.Controls;
using static DraleRio.Reinnoire.Core.Localizer;

namespace DraleRio.Reinnoire.Views;

/// <summary>
/// The modal slot for the main window — an <i>area</i> rather than a <i>window</i>.
/// <para>
/// Same shape, same glyph, same two buttons as <see cref="MessageDialog"/>, so confirming
/// feels identical whichever one fires; but the user never leaves the window.
/// </para>
/// </summary>
public partial class MessageOverlay : UserControl
{
    // Serialise confirm prompts: a second caller waits until the first prompt is answered.
    private readonly SemaphoreSlim _one = new(1, 1);

    /// <summary>
    /// Non-null exactly while a prompt waits for an answer. Wants and Finish both read it.
    /// </summary>
    private TaskCompletionSource<bool>? _pending;
    /// <summary>
    /// Decides which button OnShown focuses and what a plain Enter answers.
    /// </summary>
    private bool _primaryAsDefault;

    // What had the user's focus when the prompt opened, so it can be handed back on close.
    private IInputElement? _focusBefore;

    public MessageOverlay()
    {
        InitializeComponent();
    }

    /// <summary>True while a prompt is on screen.</summary>
    public bool Wants => _pending != null;

    /// <summary>Raised when the prompt opens or closes, so the shell re-runs the overlay gate.</summary>
    public event Action? Changed;

    /// <summary>Takes focus only once the overlay has actually been laid out. The gate flips
    /// Visibility in the same pass, so a focus request made right away could lose to whatever
    /// focuses itself on its own first layout. Post it rather than assuming.</summary>
    public void OnShown()
    {
        // Focus goes to the default button, which is the cancel button unless the caller passed
        // primaryAsDefault.
        var target = _primaryAsDefault ? PrimaryButton : SecondaryButton;
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () => target.Focus());
    }

    /// <summary>
    /// Ask the user to confirm an action. Returns true when they accept the primary action,
    /// false when they cancel or press Escape.
    /// <para>
    /// <b>Single-flight.</b> A second caller waits for the first prompt to be answered or
    /// cancelled. Letting them share <see cref="_pending"/> would make whichever prompt closes
    /// first resolve the other caller's prompt as well.
    /// </para>
    /// </summary>
    public async Task<bool> ConfirmAsync(
        string heading,
        string body,
        string confirmText,
        MessageDialog.Kind kind = MessageDialog.Kind.Warning,
        ControlAppearance confirmAppearance = ControlAppearance.Caution,
        string? cancelText = null,
        bool primaryAsDefault = false)
    {
        // A second caller waits here. It goes on only after the first ConfirmAsync has resumed
        // from its await and reached its finally.
        await _one.WaitAsync();
        try
        {
            Heading.Text = heading;
            Body.Text = body;
            var (glyph, colourKey) = MessageDialog.IconFor(kind);
            IconGlyph.Symbol = glyph;
            IconGlyph.SetResourceReference(IconElement.ForegroundProperty, colourKey);

            PrimaryButton.Content = confirmText;
            PrimaryButton.Appearance = confirmAppearance;
            SecondaryButton.Content = cancelText ?? L("button.cancel");
            _primaryAsDefault = primaryAsDefault;

            // Asynchronous continuations mean that setting the result in Finish does not run the
            // caller's code inline inside the click or key handler.
            _pending = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _focusBefore = Keyboard.FocusedElement;
            Changed?.Invoke();
            return await _pending.Task;
        }
        finally { _one.Release(); }
    }

    private void Finish(bool confirmed)
    {
        var pending = _pending;
        // A second answer for the same prompt, such as a click after Escape, finds _pending
        // already null and is ignored.
        if (pending == null) return;
        _pending = null;

        // Re-evaluate the gate, give focus back to whatever had it, and let the continuation
        // run after both.
        Changed?.Invoke();
        // Focus goes back only if the earlier element can still take it. A hidden or disabled
        // element is skipped and keeps nothing.
        if (_focusBefore is UIElement before and { IsVisible: true, IsEnabled: true })
            before.Focus();
        _focusBefore = null;

        pending.TrySetResult(confirmed);
    }

    private void PrimaryButton_Click(object sender, RoutedEventArgs e) => Finish(confirmed: true);
    private void SecondaryButton_Click(object sender, RoutedEventArgs e) => Finish(confirmed: false);

    // Escape and Enter answer from wherever focus is. Only Enter outside a button is taken:
    // a focused button says what pressing it does, and answering for it would let Enter
    // contradict the button's own label.
    private void Overlay_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                e.Handled = true;
                Finish(confirmed: false);
                break;
            // A plain Enter gives the default answer, which is false unless primaryAsDefault, so
            // it cancels in the cautious case.
            case Key.Enter when Keyboard.FocusedElement is not System.Windows.Controls.Button:
                e.Handled = true;
                Finish(confirmed: _primaryAsDefault);
                break;
        }
    }
}
