/*
 * Stands in for NetSparkleUpdater's SparkleUpdater, which is not served here. A check downloads
 * the appcast from the feed, parses it through AppCastGenerator, keeps the items whose version is
 * newer than the running program's (leaving out a skipped version unless told to ignore skips) and
 * hands them to the UI factory's prompt. Checks the user asks for show the checking card and say
 * when there is nothing newer or the feed could not be read. The loop checks at start and then
 * once per period in the background; what it finds is shown on the thread that made the updater.
 */
using System.Reflection;
using NetSparkleUpdater.AppCastHandlers;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Interfaces;

namespace NetSparkleUpdater;

public sealed class SparkleUpdater : IDisposable
{
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private readonly CancellationTokenSource _stop = new();
    private string? _skippedVersion;
    private IUpdateAvailable? _open;

    public SparkleUpdater(string appcastUrl, ISignatureVerifier signatureVerifier)
    {
        AppCastUrl = appcastUrl;
        SignatureVerifier = signatureVerifier;
        AppCastHelper = new AppCastHelper(this);
    }

    public string AppCastUrl { get; }
    public ISignatureVerifier SignatureVerifier { get; }
    public AppCastHelper AppCastHelper { get; }
    public IUIFactory? UIFactory { get; set; }
    public ILogger? LogWriter { get; set; }

    private IAppCastGenerator? _generator;
    public IAppCastGenerator AppCastGenerator
    {
        get => _generator ??= new XMLAppCastGenerator(LogWriter);
        set => _generator = value;
    }

    private static Version RunningVersion => Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);

    public void StartLoop(bool doInitialCheck, bool doRegularChecks, TimeSpan checkFrequency)
    {
        var token = _stop.Token;
        _ = Task.Run(async () =>
        {
            if (doInitialCheck)
                await CheckInBackgroundAsync();
            while (doRegularChecks && !token.IsCancellationRequested)
            {
                try { await Task.Delay(checkFrequency, token); }
                catch (OperationCanceledException) { return; }
                await CheckInBackgroundAsync();
            }
        });
    }

    public async Task CheckForUpdatesAtUserRequest(bool ignoreSkippedVersions = false)
    {
        var checking = UIFactory?.ShowCheckingForUpdates();
        var cancelled = false;
        if (checking != null)
            checking.UpdatesUIClosing += (_, _) => cancelled = true;

        List<AppCastItem> newer;
        try
        {
            newer = await NewerItemsAsync(ignoreSkippedVersions);
        }
        catch (Exception ex)
        {
            LogWriter?.PrintMessage("The update check failed: {0}", ex.Message);
            if (cancelled) return;
            checking?.Close();
            UIFactory?.ShowCannotDownloadAppcast(ex.Message);
            return;
        }

        if (cancelled)
        {
            LogWriter?.PrintMessage("The update check was cancelled");
            return;
        }
        checking?.Close();
        if (newer.Count == 0)
            UIFactory?.ShowVersionIsUpToDate();
        else
            ShowUpdates(newer);
    }

    private async Task CheckInBackgroundAsync()
    {
        try
        {
            var newer = await NewerItemsAsync(ignoreSkippedVersions: false);
            if (newer.Count == 0)
                return;
            if (_context != null)
                _context.Post(_ => ShowUpdates(newer), null);
            else
                ShowUpdates(newer);
        }
        catch (Exception ex)
        {
            LogWriter?.PrintMessage("The background update check failed: {0}", ex.Message);
        }
    }

    private async Task<List<AppCastItem>> NewerItemsAsync(bool ignoreSkippedVersions)
    {
        var appCast = await AppCastGenerator.DeserializeAppCastAsync(await AppCastHelper.DownloadAppCast());
        var running = RunningVersion;
        var newer = (appCast?.Items ?? [])
            .Select(item => (item, version: Version.TryParse(item.Version, out var v) ? v : null))
            .Where(x => x.version != null && x.version > running
                        && (ignoreSkippedVersions || x.item.Version != _skippedVersion))
            .OrderByDescending(x => x.version)
            .Select(x => x.item)
            .ToList();
        LogWriter?.PrintMessage("Running {0}; {1} newer item(s) in the appcast", running, newer.Count);
        return newer;
    }

    private void ShowUpdates(List<AppCastItem> updates)
    {
        if (UIFactory == null || _stop.IsCancellationRequested)
            return;
        if (_open != null)
        {
            _open.BringToFront();
            return;
        }

        var window = UIFactory.CreateUpdateAvailableWindow(updates, RunningVersion.ToString(),
            Assembly.GetEntryAssembly()?.GetName().Name ?? "");
        _open = window;
        window.UserResponded += (_, e) =>
        {
            LogWriter?.PrintMessage("Answer to version {0}: {1}", e.UpdateItem.Version ?? "", e.Result);
            _open = null;
            if (e.Result == UpdateAvailableResult.SkipUpdate)
                _skippedVersion = e.UpdateItem.Version;
            // None comes from the window closing itself.
            if (e.Result != UpdateAvailableResult.None)
                window.Close();
        };
        window.Show();
    }

    public void Dispose()
    {
        _stop.Cancel();
        _stop.Dispose();
    }
}
