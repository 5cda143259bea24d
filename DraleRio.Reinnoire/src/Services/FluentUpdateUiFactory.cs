/*
 * NetSparkle's UI factory for this program: the checking card and the update prompt are the
 * program's own windows, and the prompt shows as required while the gate says this version may no
 * longer be used. The last window it made is kept, so the controller can bring it forward instead
 * of opening another.
 */
using System.Windows;
using DraleRio.Reinnoire.Core;
using DraleRio.Reinnoire.Views;
using NetSparkleUpdater;
using NetSparkleUpdater.Interfaces;

namespace DraleRio.Reinnoire.Services;

public sealed class FluentUpdateUiFactory(UpdateGate? gate) : IUIFactory
{
    private Window? _open;

    public ICheckingForUpdates ShowCheckingForUpdates()
    {
        var window = Track(new UpdateCheckingWindow());
        window.Show();
        return window;
    }

    public IUpdateAvailable CreateUpdateAvailableWindow(List<AppCastItem> updates, string currentVersion, string appName)
        => Track(new UpdatePromptWindow(updates, appName, currentVersion, gate?.IsUpdateRequired == true));

    public void ShowVersionIsUpToDate() =>
        MessageDialog.Show(Application.Current?.MainWindow, Localizer.L("update.upToDate.heading"),
            Localizer.L("update.upToDate.body"), MessageDialog.Kind.Success);

    public void ShowCannotDownloadAppcast(string? message) =>
        MessageDialog.Show(Application.Current?.MainWindow, Localizer.L("update.error.heading"),
            Localizer.L("update.error.appcast"), MessageDialog.Kind.Warning);

    /// <summary>True when an update window was open and is now in front.</summary>
    public bool BringOpenWindowToFront()
    {
        if (_open == null)
            return false;
        _open.Activate();
        return true;
    }

    private T Track<T>(T window) where T : Window
    {
        _open = window;
        window.Closed += (_, _) => { if (_open == window) _open = null; };
        return window;
    }
}
