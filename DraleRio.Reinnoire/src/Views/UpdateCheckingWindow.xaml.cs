/*
 * Shows a non-blocking progress card while NetSparkle checks for updates. NetSparkle drives the
 * card through the ICheckingForUpdates Show and Close members, which forward to the window's own.
 * The Cancel button only closes the card. Every way of closing passes through the Closing handler,
 * which raises UpdatesUIClosing.
 */
using System.Windows;
using NetSparkleUpdater.Interfaces;
using Wpf.Ui.Controls;

namespace DraleRio.Reinnoire.Views;

/// <summary>
/// Progress card shown while NetSparkle checks the update
/// feed. Implements NetSparkle's <see cref="ICheckingForUpdates"/>
/// contract so NetSparkle can show it while the check runs and
/// close it once the check resolves.
/// <para>
/// The window does NOT block the UI thread — it's <c>Show()</c>-ed rather
/// than <c>ShowDialog()</c>-ed. The card floats above the Reinnoire main
/// window while the check is in flight, and disappears once <c>Close()</c> runs.
/// </para>
/// </summary>
public partial class UpdateCheckingWindow : FluentWindow, ICheckingForUpdates
{
    /// <summary>
    /// Set on the first Closing event, so UpdatesUIClosing is raised at most once even if Closing
    /// fires again.
    /// </summary>
    private bool _closingFired;

    public event EventHandler? UpdatesUIClosing;

    public UpdateCheckingWindow()
    {
        InitializeComponent();

        // Tells NetSparkle the window is going away, once, however
        // it is closed.
        Closing += (_, _) =>
        {
            if (_closingFired) return;
            _closingFired = true;
            UpdatesUIClosing?.Invoke(this, EventArgs.Empty);
        };

        // Foreground the card the moment it appears. Without this the
        // checking window can land behind the main window. The brief
        // Topmost flip punches us above any sibling window that's
        // currently in front, then releases immediately so we don't
        // permanently float above unrelated dialogs the user might
        // open later.
        Loaded += (_, _) => BringToFront();
    }

    // Explicit interface implementations: the names clash with the
    // window's own Show/Close, which they forward to.
    void ICheckingForUpdates.Show() => Show();
    void ICheckingForUpdates.Close() => Close();

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Closing the window is the cancel signal NetSparkle expects.
        // It is reported through the Closing handler above.
        Close();
    }

    private void BringToFront()
    {
        // Activate asks for foreground focus before the Topmost flip lifts the window above its
        // siblings.
        Activate();
        Topmost = true;
        Topmost = false;
    }
}
