/*
 * Asks for a PIN inside the main window and returns it through a task, or null for cancel.
 * AskAsync cancels any earlier prompt, fills the text, clears the box, records focus and raises
 * Changed so the gate shows the overlay; OnShown then focuses the PIN box. Confirm, Cancel, Enter
 * and Escape all end in Finish, which wipes the box, raises Changed, restores focus and completes
 * the task. The nested Prompt class exposes AskAsync through IPinPrompt.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using DraleRio.Reinnoire.Core;
using DraleRio.Reinnoire.Core.UI;
using Wpf.Ui.Controls;

namespace DraleRio.Reinnoire.Views;

/// <summary>
/// A PIN prompt shown <i>inside</i> the main window instead of as a window of its own.
/// <para>
/// It is drawn in the style of the card <see cref="MessageDialog"/> puts up, but the user
/// never leaves the one window, so focus doesn't snap out of it and back while typing a PIN.
/// </para>
/// </summary>
public partial class PinOverlay : UserControl
{
    /// <summary>
    /// Non-null exactly while a prompt is open. Only one prompt is open at a time.
    /// </summary>
    private TaskCompletionSource<string?>? _pending;

    // What had the user's focus when the prompt opened, so it can be handed back on close.
    private IInputElement? _focusBefore;

    public PinOverlay()
    {
        InitializeComponent();
    }

    /// <summary>True while a prompt is on screen — the shell's close guard must not let the
    /// window go away under a pending prompt.</summary>
    public bool Wants => _pending != null;

    /// <summary>Raised when the prompt opens or closes, so the shell re-runs <see cref="OverlayGate"/>.</summary>
    public event Action? Changed;

    public Task<string?> AskAsync(PinRequest request, string? error)
    {
        // One slot. Writing a fresh TCS over a pending one would orphan the old prompt's task
        // forever and strand whoever awaits it. Cancelling the pending one first keeps every
        // outstanding task consumable while still presenting only the most recent request.
        Finish(null);
        Body.Text = request.Purpose;
        Note.Message = request.Note ?? "";
        // When there is no note, the info bar is collapsed rather than shown empty.
        Note.Visibility = request.Note == null ? Visibility.Collapsed : Visibility.Visible;
        ConfirmButton.Content = request.ConfirmText;
        ErrorText.Text = error ?? "";
        // A non-null error shows under the box, and null hides that line.
        ErrorText.Visibility = error == null ? Visibility.Collapsed : Visibility.Visible;
        ClearPin();
        // The box was just cleared, so Confirm stays disabled until PasswordChanged sees at least
        // one character.
        ConfirmButton.IsEnabled = false;

        // RunContinuationsAsynchronously keeps the caller's await off our dispatcher.
        _pending = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _focusBefore = Keyboard.FocusedElement;
        Changed?.Invoke();
        return _pending.Task;
    }

    /// <summary>Takes focus only once the overlay has actually been laid out. The gate flips
    /// Visibility in the same pass, so a focus request made right away could lose to whatever
    /// focuses itself on its own first layout. Post it rather than assuming.</summary>
    public void OnShown()
    {
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () => PinBox.Focus());
    }

    private void Finish(string? pin)
    {
        // Re-entrancy guard. Finish(null) is the "cancel whatever is pending" idiom, and a
        // second Finish may land while the first's gate pass is still on the stack.
        var pending = _pending;
        if (pending == null) return;
        _pending = null;
        // The box is cleared on every close, so the entered PIN does not stay in the control after
        // the task completes.
        ClearPin();

        // Order is the contract: the gate, then focus, then the continuation.
        Changed?.Invoke();
        if (_focusBefore is UIElement before && before.IsVisible && before.IsEnabled)
            before.Focus();
        _focusBefore = null;
        // Cancel paths pass null. The confirm path passes only a non-empty string, so callers can
        // treat null as "no PIN given".
        pending.TrySetResult(pin);
    }

    // IsPasswordRevealed must go too, otherwise the next prompt opens with the previous PIN
    // on show.
    private void ClearPin()
    {
        PinBox.SetCurrentValue(Wpf.Ui.Controls.PasswordBox.IsPasswordRevealedProperty, false);
        PinBox.Password = "";
    }

    /// <summary>
    /// Keeps the Confirm button in step with the box: it is enabled only while the box holds at
    /// least one character.
    /// </summary>
    private void PinBox_PasswordChanged(object sender, RoutedEventArgs e)
        => ConfirmButton.IsEnabled = !string.IsNullOrEmpty(PinBox.Password);

    private void ConfirmButton_Click(object sender, RoutedEventArgs e) => Confirm();

    private void Confirm()
    {
        // Enter reaches this method without the button's IsEnabled check, so the empty test is
        // repeated here.
        if (!string.IsNullOrEmpty(PinBox.Password))
            Finish(PinBox.Password);
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => Finish(null);

    // Keyboard lives on the overlay, not on the button. With IsDefault/IsCancel untouched,
    // Enter and Escape pressed anywhere on the surface answer the prompt — which matters
    // because focus may be anywhere by then.
    private void Overlay_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                e.Handled = true;
                Finish(null);
                break;
            case Key.Enter when Keyboard.FocusedElement is not System.Windows.Controls.Button:
                e.Handled = true;
                Confirm();
                break;
        }
    }

    // Adapter for the PIN prompt contract. It takes the overlay by getter so it resolves the
    // instance lazily the first time it is asked.
    public sealed class Prompt : IPinPrompt
    {
        private readonly Func<PinOverlay> _overlay;
        public Prompt(Func<PinOverlay> overlay) => _overlay = overlay;
        /// <summary>
        /// Each request calls the getter again, so whatever instance it returns at that moment
        /// receives the request.
        /// </summary>
        public Task<string?> RequestPinAsync(PinRequest request, string? error)
            => _overlay().AskAsync(request, error);
    }
}
