/*
 * Runs NetSparkle update checks in the background and adds a force-update policy on top of them.
 * The constructor chooses the feed and the signature mode. When there is no key and no unsigned
 * opt-in, it leaves the updater null, and every public method then does nothing. With a gate, each
 * appcast NetSparkle parses passes through PolicyReadingAppCastGenerator to the gate first. An
 * hourly timer also downloads the appcast again to refresh the policy between the daily checks.
 * When a client changes from allowed to required, a prompt is posted to the UI dispatcher. Call
 * StartBackgroundChecks after construction.
 */
using System.IO;
using System.Threading;
using DraleRio.Reinnoire.Core;
using DraleRio.Reinnoire.Views;
using NetSparkleUpdater;
using NetSparkleUpdater.AppCastHandlers;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Interfaces;
using NetSparkleUpdater.SignatureVerifiers;

namespace DraleRio.Reinnoire.Services;

/// <summary>
/// Background update checks through NetSparkle. Downloads are verified against the Ed25519 public
/// key; the forced-upgrade policy is read from the appcast and handed to the client's update gate.
/// </summary>
public sealed class UpdaterController : IDisposable
{
    public const string FeedUrl = "https://updates.example/windows/token/appcast.xml";
    public const string PublicKey = "xJQuuaPgbMzrZTrPmEvt7GIhD3l4/WQhULa84YcNhJk=";

    /// <summary>
    /// Only the exact value "1" turns on unsigned mode; any other value, such as "true" or "yes",
    /// leaves it off.
    /// </summary>
    private const string AllowUnsignedEnvVar = "REINNOIRE_UPDATE_ALLOW_UNSIGNED";
    /// <summary>
    /// A non-blank value replaces FeedUrl; an empty or whitespace-only value counts as unset.
    /// </summary>
    private const string FeedOverrideEnvVar = "REINNOIRE_UPDATE_FEED";

    /// <summary>
    /// Stays null when the constructor returns early, which is what Enabled reports and what every
    /// public method checks first.
    /// </summary>
    private readonly SparkleUpdater? _sparkle;
    private readonly UpdateGate? _gate;
    private readonly FluentUpdateUiFactory? _ui;
    /// <summary>
    /// Created in StartBackgroundChecks only when a gate exists, and released in Dispose.
    /// </summary>
    private System.Threading.Timer? _policyTimer;

    /// <summary>Hourly re-read of the force-update policy on top of NetSparkle's daily check.</summary>
    private static readonly TimeSpan PolicyCheckInterval = TimeSpan.FromHours(1);

    /// <summary>Guards against stacking a second required-update prompt.</summary>
    private bool _promptingRequired;

    public bool Enabled => _sparkle != null;

    /// <param name="gate">The client's update policy — <c>null</c> disables the forced upgrade.</param>
    public UpdaterController(UpdateGate? gate = null)
    {
        _gate = gate;
        var feed = Environment.GetEnvironmentVariable(FeedOverrideEnvVar);
        if (string.IsNullOrWhiteSpace(feed))
            feed = FeedUrl;

        bool hasKey = !string.IsNullOrWhiteSpace(PublicKey);
        bool allowUnsigned = string.Equals(Environment.GetEnvironmentVariable(AllowUnsignedEnvVar), "1", StringComparison.Ordinal);

        if (!hasKey && !allowUnsigned)
            // Fail closed: no key and not explicitly opted into unsigned mode == updates off.
            return;

        // The unsigned opt-in wins even when a key is present: the verifier is then built without
        // PublicKey.
        Ed25519Checker verifier = allowUnsigned
            ? new Ed25519Checker(SecurityMode.UseIfPossible)   // dev-only hook
            : new Ed25519Checker(SecurityMode.OnlyVerifySoftwareDownloads, PublicKey);

        // The same gate, possibly null, is shared with the UI factory.
        _ui = new FluentUpdateUiFactory(gate);
        // Writes NetSparkle's log lines to update.log under the app log directory; the same logger
        // instance also goes to the XML generator below.
        var logger = new FileLogger(Path.Combine(AppLog.Directory, "update.log"));

        _sparkle = new SparkleUpdater(feed, verifier)
        {
            UIFactory = _ui,
            LogWriter = logger
        };

        // The forced-upgrade policy arrives inside the appcast: the wrapper hands each raw feed to
        // the gate before the standard XML deserialization runs.
        if (gate != null)
            _sparkle.AppCastGenerator = new PolicyReadingAppCastGenerator(
                new XMLAppCastGenerator(logger), gate.ApplyAppcast);
    }

    /// <summary>Starts NetSparkle's loop (an initial check, then once a day) and, with a gate,
    /// the hourly re-read of the force-update policy.</summary>
    public void StartBackgroundChecks()
    {
        if (_sparkle == null)
            return;
        // The initial check runs as the loop starts, so with a gate the first policy comes from
        // this check's appcast rather than waiting a day.
        _sparkle.StartLoop(doInitialCheck: true, doRegularChecks: true, checkFrequency: TimeSpan.FromDays(1));

        // The due time equals the period, so the first timer read comes one hour after start. The
        // callback discards the task because RefreshPolicyAsync catches its own exceptions.
        if (_gate != null)
            _policyTimer = new System.Threading.Timer(
                _ => _ = RefreshPolicyAsync(), null, PolicyCheckInterval, PolicyCheckInterval);
    }

    /// <summary>"Check for updates" from the UI; forced while an update is required.</summary>
    public async Task CheckNowAsync()
    {
        if (_sparkle == null)
            return;
        // The check is forced only while the gate reports an update is required; with no gate, the
        // null-conditional comparison yields false.
        await _sparkle.CheckForUpdatesAtUserRequest(_gate?.IsUpdateRequired == true);
    }

    /// <summary>
    /// Shows the required update: focuses an already open update window, otherwise optionally
    /// explains why the client is blocked and then runs a forced update check.
    /// </summary>
    public async Task PromptRequiredUpdateAsync(bool explain = true)
    {
        // Returns quietly when updates are off or a prompt is already in progress, so repeated
        // triggers never stack a second dialog.
        if (_sparkle == null || _ui == null || _promptingRequired)
            return;
        var required = _gate?.RequiredVersion;
        if (required == null)
            return;

        // Reuses an update window that is already open instead of starting another check.
        if (_ui.BringOpenWindowToFront())
            return;

        // Set before the first await and cleared in finally, so the guard lifts even when the
        // dialog or the check throws.
        _promptingRequired = true;
        try
        {
            if (explain)
            {
                MessageDialog.Show(System.Windows.Application.Current?.MainWindow, Localizer.L("update.required.heading"),
                    Localizer.L("update.required.blocked", required.ToString(3)), MessageDialog.Kind.Warning, null, 420);
            }

            await _sparkle.CheckForUpdatesAtUserRequest(true);
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed here because the dispatcher caller discards the
            // returned task.
            AppLog.Error("Showing the required update failed", ex);
        }
        finally
        {
            _promptingRequired = false;
        }
    }

    private async Task RefreshPolicyAsync()
    {
        if (_sparkle == null || _gate == null)
            return;
        try
        {
            // Captured before the download, so a prompt fires only on the change from allowed to
            // required, not on every hourly read while the update is still required.
            bool wasRequired = _gate.IsUpdateRequired;
            // ConfigureAwait(false) lets the rest of the method run off the UI thread, which is
            // why the prompt below is marshalled through the dispatcher.
            string appcast = await _sparkle.AppCastHelper.DownloadAppCast().ConfigureAwait(false);
            _gate.ApplyAppcast(appcast);

            // A newly published policy surfaces while the app is running, not only at the next
            // launch: prompt the moment a client that was allowed to run becomes too old.
            if (!wasRequired && _gate.IsUpdateRequired)
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() => _ = PromptRequiredUpdateAsync(explain: false)));
        }
        catch (Exception ex)
        {
            // Download and policy errors are logged, and the timer keeps running, so the next
            // hourly tick retries.
            AppLog.Error("Hourly update-policy read failed", ex);
        }
    }

    /// <summary>Passes the raw appcast to the policy reader before delegating to the standard
    /// deserialization.</summary>
    private sealed class PolicyReadingAppCastGenerator : IAppCastGenerator
    {
        /// <summary>
        /// The wrapped generator does the actual XML work; every member delegates to it.
        /// </summary>
        private readonly IAppCastGenerator _inner;
        private readonly Action<string> _onAppcast;

        public PolicyReadingAppCastGenerator(IAppCastGenerator inner, Action<string> onAppcast)
        { _inner = inner; _onAppcast = onAppcast; }

        /// <summary>
        /// The policy callback runs before deserialization, so the gate sees the raw feed even when
        /// parsing later fails.
        /// </summary>
        public AppCast DeserializeAppCast(string appCastString)
        { Observe(appCastString); return _inner.DeserializeAppCast(appCastString); }

        public Task<AppCast?> DeserializeAppCastAsync(string appCastString)
        { Observe(appCastString); return _inner.DeserializeAppCastAsync(appCastString); }

        private void Observe(string appcast)
        {
            // Errors from the policy reader are logged and swallowed so that a bad policy cannot
            // stop NetSparkle from parsing the appcast.
            try { _onAppcast(appcast); }
            catch (Exception ex) { AppLog.Error("Reading the update policy failed", ex); }
        }

        /// <summary>
        /// The file and serialization members pass straight through without invoking the policy
        /// callback.
        /// </summary>
        public AppCast DeserializeAppCastFromFile(string filePath) => _inner.DeserializeAppCastFromFile(filePath);
        public Task<AppCast?> DeserializeAppCastFromFileAsync(string filePath) => _inner.DeserializeAppCastFromFileAsync(filePath);
        public string SerializeAppCast(AppCast appCast) => _inner.SerializeAppCast(appCast);
        public Task<string> SerializeAppCastAsync(AppCast appCast) => _inner.SerializeAppCastAsync(appCast);
        public void SerializeAppCastToFile(AppCast appCast, string outputPath) => _inner.SerializeAppCastToFile(appCast, outputPath);
        public Task SerializeAppCastToFileAsync(AppCast appCast, string outputPath) => _inner.SerializeAppCastToFileAsync(appCast, outputPath);
    }

    private sealed class FileLogger : ILogger
    {
        private readonly string _path;
        /// <summary>
        /// Serializes appends from concurrent log calls on this instance.
        /// </summary>
        private readonly object _gate = new();

        public FileLogger(string path)
        {
            _path = path;
            // Directory creation errors are ignored; later appends then fail and are swallowed in
            // PrintMessage.
            try { Directory.CreateDirectory(Path.GetDirectoryName(path)!); } catch { }
        }

        public void PrintMessage(string message, params object[] arguments)
        {
            try
            {
                // string.Format runs only when arguments are given, so a message such as "got {x}"
                // with no arguments is written as is instead of throwing.
                var text = arguments != null && arguments.Length > 0 ? string.Format(message, arguments) : message;
                lock (_gate)
                    File.AppendAllText(_path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {text}{Environment.NewLine}");
            }
            catch { }
        }
    }

    public void Dispose()
    {
        // The timer is disposed first so that no new policy refresh starts against the disposed
        // updater.
        _policyTimer?.Dispose();
        _sparkle?.Dispose();
    }
}
