/*
 * The screen state for renewing token certificates, and the commands behind every button on it.
 * Certificates are read through the store on the work runner and rebuilt into Certificates. Online
 * renewal is handed to OnlineRenewal, which asks its questions (period, changed data, billing)
 * back through IRenewalOptionPicker; each question waits on a TaskCompletionSource that the
 * holder's commands complete. Phase and token-work events from OnlineRenewal rebuild the step
 * list, the work card and the slow-server hint, and every result passes through ApplyAsync, which
 * sets the ready, rekey, status and link state. Each command sets IsBusy and clears it in a
 * finally, then fires the offers it held back (install, rekey, old certificate).
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using DraleRio.Reinnoire.Core.Online;

namespace DraleRio.Reinnoire.Core.UI;

/// <summary>
/// What the holder is looking at.
/// </summary>
public enum AppPage
{
    /// <summary>The start: every step of the renewal, as links.</summary>
    Home,
    /// <summary>Waiting on something the holder does, or a renewal under way.</summary>
    Renewal,
    /// <summary>Tokens that will not open, and recovering them.</summary>
    Recovery
}

/// <summary>
/// The holder's entire interaction with Reinnoire: which certificate they hold,
/// renew it over the internet, or as a file, how that is going, and install whatever
/// comes back.  This is their first impression of the programme.
/// </summary>
public sealed partial class MainViewModel : INotifyPropertyChanged, IRenewalOptionPicker
{
    private readonly ICertificateStore _store;
    private readonly IRenewalRequestBuilder _builder;
    private readonly ICertificateInstaller _installer;
    private readonly IWorkRunner _runner;
    /// <summary>
    /// Null when the programme has no online renewal; every online command and property checks for
    /// that and does nothing, or reports unavailable.
    /// </summary>
    private readonly OnlineRenewal? _online;
    /// <summary>
    /// Built in the constructor from the PIN prompt and the same runner, so that PIN-protected
    /// token work in the file path goes through one place.
    /// </summary>
    private readonly PinGate _pin;
    /// <summary>
    /// The clock used for expiry checks, link expiry, list item dates and timing. The constructor
    /// defaults it to DateTime.Now.
    /// </summary>
    private readonly Func<DateTime> _now;

    private CertificateItem? _selected;
    private bool _isBusy;
    private string _busyMessage = "";
    private StatusKind _statusKind;
    private string _statusMessage = "";
    /// <summary>
    /// The list of thumbprints last applied, joined by Fingerprint. RefreshIfChangedAsync compares
    /// a new listing against it to decide whether to redraw.
    /// </summary>
    private string _storeFingerprint = "";
    private string? _lastRequest;
    /// <summary>
    /// The last status the server reported for the selected certificate. Null clears the rail, and
    /// most rail and next-step properties read from it.
    /// </summary>
    private RenewalStatus? _onlineStatus;
    private bool _onlinePolling;
    private bool _certificateReady;
    /// <summary>
    /// Set by ApplyAsync when a certificate first becomes ready. OfferInstall consumes it once the
    /// command has ended, so InstallOffered fires at most once for each arrival.
    /// </summary>
    private bool _offerInstall;
    private bool _rekeyPending;
    /// <summary>
    /// True when the current status message is a stage message, which the rail already labels;
    /// ShowStatusBar then hides the strip while there is a next step.
    /// </summary>
    private bool _statusIsStage;
    /// <summary>
    /// Kept across results while a rekey is still pending (see ApplyAsync), so the rekey button
    /// reads "continue" after a cancelled attempt.
    /// </summary>
    private bool _rekeyCancelled;
    private bool _tokenFull;

    /// <summary>Sleeps for a while (tests replace this; holders never do).</summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _wait;
    /// <summary>
    /// The timer for the pending slow-server hint. WatchServer cancels it and replaces it on each
    /// phase change.
    /// </summary>
    private CancellationTokenSource? _slowWatch;
    private bool _serverSlow;

    /// <summary>Set when the server starts asking for a new key; announced once the step ends.</summary>
    private bool _rekeyDue;
    /// <summary>
    /// Set when Authorizing is seen, so that a later Sending is drawn among the rekey's steps
    /// rather than the send steps. ClearActivity resets it.
    /// </summary>
    private bool _rekeying;

    private WorkKind _work;
    private bool _working;
    private bool _workDone;
    /// <summary>
    /// Whether the current signing asks for the PIN twice. WorkBody appends the sign-twice note
    /// when it is set.
    /// </summary>
    private bool _workSecondPin;

    /// <summary>Whether a key generation went through to its end.</summary>
    private bool _keyCreated;

    private bool _rekeyRunning;

    /// <summary>The certificate a rekey replaced; shown until the holder deletes it.</summary>
    private ReplacedCertificate? _oldCertificate;
    /// <summary>
    /// The remembered predecessor and successor thumbprint pairs from rekeys. RestoreOldCertificate
    /// matches them against each fresh listing.
    /// </summary>
    private readonly IOldCertificateMemory? _oldCertificates;
    /// <summary>
    /// Set when a result carries a replaced certificate. OfferOldCertificate raises
    /// OldCertificateOffered once, after the command ends.
    /// </summary>
    private bool _offerOldCertificate;
    /// <summary>
    /// True while Apply rebuilds the list. The new items are new objects for the same certificates,
    /// so the selection setter must not end the online session because of them.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// Keeps two listings from running at once; both RefreshAsync and RefreshIfChangedAsync return
    /// early while it is set.
    /// </summary>
    private bool _listing;
    private string? _statusTitle;
    /// <summary>
    /// The pending answer to the period question. Non-null means the question is on screen
    /// (IsChoosingPeriod).
    /// </summary>
    private TaskCompletionSource<RenewalOption?>? _periodChoice;
    private PeriodOption? _selectedPeriod;
    private bool _periodOfferedAgain;

    /// <summary>Which step the server is on; reported even when nobody is looking.</summary>
    private OnlinePhase? _phase;

    /// <summary>
    /// Whether each question phase happened in this run. RebuildActivity leaves the step out of the
    /// list when it was never reached; ClearActivity resets all three.
    /// </summary>
    private bool _periodAsked;
    private bool _dataAsked;
    private TaskCompletionSource<bool?>? _dataQuestion;
    /// <summary>
    /// Null until the holder picks one of the two answers; true means "my data changed".
    /// </summary>
    private bool? _dataAnswer;
    /// <summary>
    /// True once a "changed" answer was confirmed and the explanation is showing, before the holder
    /// continues or goes back.
    /// </summary>
    private bool _dataExplaining;

    private string _dataHolderName = "";
    /// <summary>
    /// An order the server already had, reported through ShowExistingOrder. OrderedPeriod falls
    /// back to it when the status names no product.
    /// </summary>
    private ExistingRenewalOrder? _existingOrder;

    private RenewalActions? _actions;

    /// <summary>
    /// The status fingerprint the current links were fetched for. RefreshActionsAsync skips
    /// fetching while it still matches and no link has expired.
    /// </summary>
    private string? _actionsFetchedFor;
    /// <summary>
    /// Stops RefreshActionsAsync from running twice at once; a second call during a fetch simply
    /// returns.
    /// </summary>
    private bool _fetchingActions;
    private bool _identificationOpened;

    /// <summary>When the certificate being renewed has already expired.</summary>
    private (DateTimeOffset LapsedAt, DateTimeOffset? RenewableUntil)? _expiredNotice;

    private TaskCompletionSource<BillingAnswer>? _billingStep;
    private BillingPrompt? _billingPrompt;
    private bool _billingEditing;
    private bool _billingAsked;
    /// <summary>
    /// True when the bill is confirmed after the upload rather than before it. It moves that step
    /// to the end of the drawn send steps.
    /// </summary>
    private bool _billingAfterUpload;

    /// <summary>
    /// The bill shown on the renewal screen as InvoiceTo. It is separate from the billing step's
    /// prompt and outlives it.
    /// </summary>
    private BillingData? _billingShown;
    private string _onlinePinNote = "";
    private bool _billingLocked;
    private bool _billingPaid;
    /// <summary>
    /// The text naming what the server step waits for. WorkBody inserts it for WorkKind.Server.
    /// </summary>
    private string _serverStep = "";

    /// <summary>
    /// The server's accepted answer for the code in the box. PromoCode clears it when the text
    /// changes to a different code.
    /// </summary>
    private PromoCheck? _promoApplied;
    private string _promoCode = "";
    private bool _promoChecking;
    private string _promoError = "";
    private readonly ILinkOpener? _links;

    private readonly Func<SafeNetHealth> _safeNetHealth;
    /// <summary>
    /// Starts at the enum's default value until CheckSafeNetAsync first reads the health and stores
    /// something else.
    /// </summary>
    private SafeNetHealth _safeNet;
    private readonly ISafeNetInstaller? _safeNetInstaller;
    private bool _installingSafeNet;

    private AppPage _page;

    public ObservableCollection<CertificateItem> Certificates { get; } = [];
    public ObservableCollection<PeriodOption> PeriodOptions { get; } = [];

    /// <summary>The customer's billing details being edited.</summary>
    public BillingForm BillingForm { get; } = new();

    /// <summary>A rejected request's explanation, shown above the form.</summary>
    public string BillingServerError { get; private set; } = "";

    public ObservableCollection<ActivityStep> OnlineActivity { get; } = [];

    /// <summary>
    /// Only the store, builder, installer, runner and PIN prompt are required. Every other part is
    /// optional, and leaving it out turns its feature off or gives it a default.
    /// </summary>
    public MainViewModel(ICertificateStore store, IRenewalRequestBuilder builder,
                         ICertificateInstaller installer, IWorkRunner runner, IPinPrompt pinPrompt,
                         Func<DateTime>? now = null, OnlineRenewal? online = null,
                         ILinkOpener? links = null,
                         Func<SafeNetHealth>? safeNetHealth = null,
                         TokenRecovery? recovery = null, ISafeNetInstaller? safeNetInstaller = null,
                         Func<TimeSpan, CancellationToken, Task>? wait = null,
                         IOldCertificateMemory? oldCertificates = null, UpdateGate? updateGate = null)
    {
        _updateGate = updateGate;
        // When the gate changes, the banner properties are raised again, so the banner appears or
        // clears without any other action.
        if (updateGate is not null)
            updateGate.Changed += () =>
            {
                Raise(nameof(UpdateRequired));
                Raise(nameof(UpdateRequiredMessage));
            };
        // Task.Delay by default; a replacement lets the slow-server timer run without real
        // waiting.
        _wait = wait ?? Task.Delay;
        _oldCertificates = oldCertificates;
        _safeNetInstaller = safeNetInstaller;
        _store = store;
        _builder = builder;
        _installer = installer;
        _runner = runner;
        _pin = new PinGate(pinPrompt, runner);
        _online = online;
        _links = links;
        // Without a probe, SafeNet always reads as Ok, so neither the missing nor the damaged
        // banner shows.
        _safeNetHealth = safeNetHealth ?? (() => SafeNetHealth.Ok);
        _now = now ?? (() => DateTime.Now);
        // These events drive the activity list, the work card and the slow-server watch (see
        // OnPhaseChanged and the token work handlers).
        if (online is not null)
        {
            online.PhaseChanged += OnPhaseChanged;
            online.TokenWorkStarted += OnTokenWorkStarted;
            online.TokenWorkStopped += OnTokenWorkStopped;
        }
        if (recovery is not null)
            Recovery = new RecoveryViewModel(recovery);
    }

    /// <summary>Tokens that will not open; shown apart from what is recoverable now.</summary>
    public RecoveryViewModel? Recovery { get; }

    /// <summary>True when there is something for this computer to do there.</summary>
    public bool RecoveryAvailable => Recovery is not null;

    /// <summary>
    /// True when the build carries no token recovery, so the page offers
    /// nothing to do rather than doing it.
    /// </summary>
    public bool RecoveryComingSoon => Recovery is null;

    /// <summary>
    /// Opens the token recovery for what is selected.  Applying its result is
    /// a fresh scan rather than trusting this screen to have stayed true.
    /// </summary>
    public Task StartRecoveryAsync()
    {
        // Does nothing, and returns a completed task, when there is no recovery or the update gate
        // refuses.
        if (Recovery is null || !UpdateAllows())
            return Task.CompletedTask;
        // The selected certificate's source, or null when nothing is selected.
        return Recovery.StartAsync(_selected?.Source);
    }

    public bool UpdateRequired => _updateGate?.IsUpdateRequired ?? false;

    /// <summary>
    /// Version.ToString(3) gives major.minor.build, for example "2.4.1".
    /// </summary>
    public string UpdateRequiredMessage => _updateGate?.RequiredVersion is { } v
        ? Localizer.L("update.required.banner", v.ToString(3))
        : "";

    private readonly UpdateGate? _updateGate;

    /// <summary>
    /// Checks the update gate and refuses while it stands.  The banner above the
    /// screens says refuse, but a card still on the screen acts on a click of
    /// its own, so each action asks here too rather than trusting the banner
    /// alone.
    /// </summary>
    private bool UpdateAllows() => _updateGate?.TryEnter() ?? true;

    /// <summary>What the holder is looking at.</summary>
    public AppPage CurrentPage
    {
        get => _page;
        set
        {
            // An unchanged page raises nothing. This matters because Raise sets the page again
            // each time a question is raised as open.
            if (_page == value)
                return;
            _page = value;
            Raise();
            Raise(nameof(IsHomePage));
            Raise(nameof(IsRenewalPage));
            Raise(nameof(IsRecoveryPage));
        }
    }

    public bool IsHomePage => _page == AppPage.Home;
    public bool IsRenewalPage => _page == AppPage.Renewal;
    public bool IsRecoveryPage => _page == AppPage.Recovery;

    public CertificateItem? SelectedCertificate
    {
        get => _selected;
        set
        {
            // Reference equality: only a different object, or null, goes any further.
            if (ReferenceEquals(_selected, value))
                return;
            // The session ends only when the thumbprint really changes and Apply is not rebuilding
            // the list. Selecting a new item for the same certificate after a rescan keeps the
            // renewal.
            if (!_refreshing && _selected?.Thumbprint != value?.Thumbprint)
                EndOnline();
            _selected = value;
            Raise();
            Raise(nameof(CanGenerate));
            Raise(nameof(CanRenewOnline));
            Raise(nameof(HasSelection));
            // HasStartedRenewal and its texts depend on the selection, so they are raised again
            // here.
            RaiseStartedRenewal();
        }
    }

    public bool HasCertificates => Certificates.Count > 0;
    public bool HasOneCertificate => Certificates.Count == 1;
    public bool HasManyCertificates => Certificates.Count > 1;

    /// <summary>Whether the manual renewal is offered; it is not.</summary>
    public bool ShowManualRenewal => false;

    /// <summary>
    /// The heading over the file-exchange option.  When renewing online is not
    /// available this is where holders look for how to renew, so the heading
    /// says so; with online renewal present it is only an alternative to it.
    /// </summary>
    public string ManualHeading =>
        Localizer.L(_online is null ? "main.manual.heading" : "main.manual.other");

    /// <summary>
    /// False while the first scan is running, so an empty list is not announced as "no
    /// certificates" before the tokens have been read.
    /// </summary>
    public bool NoCertificates => Certificates.Count == 0 && !_scanning;

    /// <summary>Whether the token has been asked for its certificates yet.</summary>
    private bool _scanning = true;

    /// <summary>
    /// Starts true. Both listing methods set it false in their finally, whether or not the listing
    /// succeeded.
    /// </summary>
    public bool IsScanning
    {
        get => _scanning;
        private set
        {
            if (_scanning == value)
                return;
            _scanning = value;
            Raise();
            Raise(nameof(NoCertificates));
        }
    }

    public bool HasSelection => _selected is not null;

    /// <summary>
    /// Raises every property that reads the busy flag, so buttons enable and disable together.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (_isBusy == value)
                return;
            _isBusy = value;
            Raise();
            Raise(nameof(IsIdle));
            Raise(nameof(CanGenerate));
            Raise(nameof(CanRenewOnline));
            Raise(nameof(ShowBusyLine));
            Raise(nameof(CanChangeInvoiceTo));
            // Going idle re-raises the started-renewal texts, since the command that just ended
            // may have opened an order.
            if (!value)
                RaiseStartedRenewal();
        }
    }

    public bool IsIdle => !_isBusy;

    /// <summary>
    /// Whether the certificate being renewed has no room on its token for the
    /// new one.
    /// </summary>
    public bool TokenFull
    {
        get => _tokenFull;
        private set
        {
            if (_tokenFull == value)
                return;
            _tokenFull = value;
            Raise();
        }
    }

    /// <summary>
    /// What is on the token that this computer did not create and no longer
    /// holds a key for.  Null means there is nothing to offer, and the status
    /// line says why.
    /// </summary>
    public async Task<UnusedKeyScan?> FindUnusedKeysAsync()
    {
        // The selection is captured first, so a change during the awaits cannot redirect the scan
        // to another certificate.
        var selected = _selected;
        // The scan is only offered for a token reported full, while online renewal exists and
        // nothing else runs.
        if (_online is null || selected is null || !_tokenFull || _isBusy)
            return null;
        Begin("main.busy.cleanupScan");
        try
        {
            var scan = await _online.FindUnusedKeysAsync(selected.Source);
            // Null means the scan failed, incomplete means part of the token could not be read,
            // and no keys means there is nothing to offer. Only a complete scan with keys is
            // returned to the caller.
            if (scan is null)
                SetStatus(StatusKind.Error, Localizer.L("cleanup.failed"));
            else if (!scan.Complete)
                SetStatus(StatusKind.Error, Localizer.L("cleanup.unreadable"));
            else if (scan.Keys.Count == 0)
                SetStatus(StatusKind.Info, Localizer.L("cleanup.none"));
            else
                return scan;
            // Every outcome that offers nothing clears TokenFull, so the screen stops offering a
            // cleanup it cannot do.
            TokenFull = false;
            return null;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Removes the keys the holder confirmed, then finishes the enrollment they
    /// were for, and says what actually left the token rather than echoing the
    /// request.
    /// </summary>
    public async Task RemoveUnusedKeysAsync(UnusedKeyScan scan)
    {
        // The same guards as the scan. A stale scan is still passed on as given, and OnlineRenewal
        // decides what it removes.
        var selected = _selected;
        if (_online is null || selected is null || !_tokenFull || _isBusy)
            return;
        Begin("main.busy.cleanup");
        try
        {
            AppLog.Info($"Deleting {scan.Keys.Count} unused key(s) from the token, as the holder confirmed");
            var removed = await _online.RemoveUnusedKeysAsync(selected.Source, scan);
            // The removal counts as a completed step unless the result is an error.
            EndWork(removed.Kind != StatusKind.Error);
            // The result says whether the token is still full, so the offer can stay when not
            // enough room was freed.
            TokenFull = removed.TokenFull;
            SetStatus(removed.Kind, removed.Message, removed.Title);
        }
        finally
        {
            // The phase list from the removal is cleared before the busy flag drops.
            ClearActivity();
            IsBusy = false;
        }
    }

    /// <summary>
    /// True when this holder already started an online renewal for the
    /// selected certificate, so the app can offer that renewal instead of
    /// sending the holder to create a second one for the same certificate.
    /// </summary>
    public bool HasStartedRenewal
    {
        get
        {
            var c = _selected;
            // Comparing with true also covers no online renewal, where the call is never made.
            return c is not null && _online?.HasOpenOrder(c.Thumbprint) == true;
        }
    }

    /// <summary>
    /// Which online-renewal control the screen shows.  "Start" while the
    /// selected certificate has no enrollment recorded yet; "Continue" once
    /// one exists (see HasStartedRenewal).
    /// </summary>
    public string RenewOnlineText =>
        Localizer.L(HasStartedRenewal ? "main.online.continue" : "main.online.action");

    public string OnlineIntroText =>
        Localizer.L(HasStartedRenewal ? "main.online.started" : "main.online.need");

    /// <summary>The same pair of controls, as the start page words them.</summary>
    public string HomeRenewText =>
        Localizer.L(HasStartedRenewal ? "main.online.continue" : "home.renew");

    /// <summary>
    /// Raised together whenever the selection changes or a command ends.
    /// </summary>
    private void RaiseStartedRenewal()
    {
        // Computed above rather than stored, so nothing changes it without
        // saying so -- and all three texts read it the same way.
        Raise(nameof(HasStartedRenewal));
        Raise(nameof(RenewOnlineText));
        Raise(nameof(OnlineIntroText));
        Raise(nameof(HomeRenewText));
    }

    /// <summary>
    /// Nothing selected or a command running disables both the file request and, through
    /// CanRenewOnline, the online renewal.
    /// </summary>
    public bool CanGenerate => !_isBusy && _selected is not null;

    /// <summary>What the screen currently says a request is doing.</summary>
    public string BusyMessage
    {
        get => _busyMessage;
        // Raised on every set, even when the text is unchanged.
        private set { _busyMessage = value; Raise(); }
    }

    /// <summary>
    /// Whether the plain busy line shows: not while the step-by-step log is
    /// shown instead.
    /// </summary>
    public bool ShowBusyLine => _isBusy && !ShowOnlineActivity;

    public StatusKind StatusKind
    {
        get => _statusKind;
        // HasStatus depends on the kind, so it is raised with it.
        private set { _statusKind = value; Raise(); Raise(nameof(HasStatus)); }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set { _statusMessage = value; Raise(); }
    }

    /// <summary>A stage's name for the step it refers to; null otherwise.</summary>
    public string? StatusTitle
    {
        get => _statusTitle;
        private set { _statusTitle = value; Raise(); }
    }

    /// <summary>
    /// StatusKind.None is how ClearStatus empties the strip.
    /// </summary>
    public bool HasStatus => _statusKind != StatusKind.None;

    /// <summary>
    /// Whether the plain strip shows a result -- which it always does when
    /// there is one, except that a stage is labelled by the rail's own text,
    /// so the strip would only say it a second time while the renewal is still
    /// going on.  Once there is no next step for the rail to show, the strip
    /// is the only place the message can go.
    /// </summary>
    public bool ShowStatusBar => HasStatus && (!_statusIsStage || !HasNextStep);

    /// <summary>What the rail's next-step box says right now; null if neither.</summary>
    public NextStep? CurrentStep => NextStep.For(
        _onlineStatus, _certificateReady, _rekeyPending,
        HasIdentificationLink, HasPaymentLink, RekeyBody,
        _rekeyCancelled);

    /// <summary>
    /// CurrentStep is computed afresh on each read, so this and every Show property below read the
    /// current inputs.
    /// </summary>
    public bool HasNextStep => CurrentStep is not null;

    /// <summary>
    /// Needs both a pending identify step and a link to open.
    /// </summary>
    public bool ShowIdentifyLink =>
        CurrentStep is { IsIdentify: true } && HasIdentificationLink;

    /// <summary>Whether the identification page was opened from this computer.</summary>
    public bool IdentificationOpenedHere => _identificationOpened;

    /// <summary>
    /// Whether to tell the holder that the identification page has been opened
    /// in the browser here.
    /// </summary>
    public bool ShowIdentificationOpenedNote =>
        ShowIdentifyLink && IdentificationOpenedHere;

    /// <summary>Whether the payment link is shown, when the next step is paying.</summary>
    public bool ShowPayLink =>
        CurrentStep is { IsPay: true } && HasPaymentLink;

    // Quiet "one more thing" lines are suppressed while an action of that kind
    // is being shown as the panel above them.
    public bool ShowAlsoPay => CurrentStep?.AlsoPay == true;

    /// <summary>
    /// The quiet payment line gets its link only when there is one to open.
    /// </summary>
    public bool ShowAlsoPayLink => ShowAlsoPay && HasPaymentLink;

    /// <summary>
    /// Offered when the holder no longer has the code they were sent.
    /// </summary>
    public bool ShowNewCode => ShowIdentifyLink || ShowPayLink || ShowAlsoPayLink;

    /// <summary>
    /// The rekey button, while a new key is the next step and nothing is to
    /// be resumed.
    /// </summary>
    public bool ShowRekeyButton =>
        CurrentStep is { IsNewKey: true, Resume: false };

    /// <summary>The rekey button's text: continuing, once a rekey was cancelled.</summary>
    public string RekeyButtonText =>
        Localizer.L(_rekeyCancelled ? "rekey.action.continue" : "rekey.banner.action");

    /// <summary>Whether the next step is resuming the renewal.</summary>
    public bool ShowResumeButton =>
        CurrentStep is { Resume: true };

    /// <summary>
    /// Called by every setter of an input to NextStep.For: ready, rekey pending, the links and the
    /// status.
    /// </summary>
    private void RaiseNextStep()
    {
        // Every question the rail answers changes together, so nothing that
        // sets one of these inputs can forget to say the answer moved.
        Raise(nameof(CurrentStep));
        Raise(nameof(HasNextStep));
        Raise(nameof(ShowStatusBar));
        Raise(nameof(ShowIdentifyLink));
        Raise(nameof(ShowIdentificationOpenedNote));
        Raise(nameof(ShowPayLink));
        Raise(nameof(ShowAlsoPay));
        Raise(nameof(ShowAlsoPayLink));
        Raise(nameof(ShowNewCode));
        Raise(nameof(ShowRekeyButton));
        Raise(nameof(RekeyButtonText));
        Raise(nameof(ShowResumeButton));
        Raise(nameof(ShowRenewOnlineButton));
    }

    /// <summary>
    /// The programme was given an OnlineRenewal.
    /// </summary>
    public bool OnlineAvailable => _online is not null;

    /// <summary>
    /// The opposite of OnlineAvailable, for bindings that can only ask for a
    /// Boolean to be true (BooleanToVisibilityConverter cannot be inverted).
    /// </summary>
    public bool OnlineUnavailable => _online is null;

    /// <summary>
    /// Selection and idleness, as for CanGenerate, plus online renewal existing.
    /// </summary>
    public bool CanRenewOnline => CanGenerate && _online is not null;

    /// <summary>
    /// True while the server is carrying on without the holder.
    /// </summary>
    public bool OnlinePolling
    {
        // Changes raise the polling hint, the refresh button and the renew button, which all read
        // this flag.
        get => _onlinePolling;
        private set
        {
            if (_onlinePolling == value)
                return;
            _onlinePolling = value;
            Raise();
            Raise(nameof(ShowPollingHint));
            Raise(nameof(ShowOnlineRefresh));
            // The renew button hides while polling, through ShowOnlineRefresh.
            Raise(nameof(ShowRenewOnlineButton));
        }
    }

    /// <summary>
    /// The refresh button appears only once there is something to wait for.
    /// </summary>
    public bool ShowOnlineRefresh => _onlinePolling || _certificateReady || _rekeyPending;

    /// <summary>
    /// True once the issued certificate has arrived and waits to be installed.
    /// Drives the "Install certificate" button.
    /// </summary>
    public bool IsCertificateReady
    {
        // Set only in ApplyAsync and EndOnline. The change is raised to the rail through
        // RaiseNextStep.
        get => _certificateReady;
        private set
        {
            if (_certificateReady == value)
                return;
            _certificateReady = value;
            Raise();
            Raise(nameof(ShowRenewOnlineButton));
            Raise(nameof(ShowOnlineRefresh));
            RaiseNextStep();
        }
    }

    /// <summary>
    /// The renew button shows only while nothing else is under way, waited
    /// for or to be resumed.
    /// </summary>
    public bool ShowRenewOnlineButton =>
        !ShowOnlineRefresh && !ShowOnlineActivity && !ShowResumeButton;

    /// <summary>
    /// Raised once when an issued certificate becomes ready, if the programme
    /// asked for it to be installed -- so the screen sends the holder to
    /// install it, rather than leaving them to discover the button.
    /// </summary>
    public event Action? InstallOffered;

    /// <summary>
    /// Raised once when the server starts asking for a new key, so the screen
    /// sends the holder to that step.
    /// </summary>
    public event Action? RekeyDue;

    /// <summary>
    /// Set from OnlineRenewal.HasPendingRekey in ApplyAsync, and cleared when a renewal starts or
    /// the session ends.
    /// </summary>
    public bool IsRekeyPending
    {
        get => _rekeyPending;
        private set
        {
            if (_rekeyPending == value)
                return;
            _rekeyPending = value;
            Raise();
            Raise(nameof(ShowRenewOnlineButton));
            Raise(nameof(ShowOnlineRefresh));
            RaiseNextStep();
        }
    }

    /// <summary>
    /// Why the server asks for a new key, with what it has said about the new
    /// subject and a fallback to the desk.
    /// </summary>
    public string RekeyBody
    {
        get
        {
            // Empty when the status carries no rekey.
            if (_onlineStatus?.Rekey is not { } rekey)
                return "";
            // For example, reason "WEAK_KEY" with subject "CN=X" and a desk fallback gives the
            // body with the weak-key reason, then the new-subject sentence, then the desk
            // sentence, joined by spaces.
            var text = Localizer.L("rekey.banner.body", Localizer.L(RekeyReasonKey(rekey.Reason)));
            if (!string.IsNullOrEmpty(rekey.NewSubject))
                text += " " + Localizer.L("rekey.newSubject", rekey.NewSubject);
            if (rekey.DeskFallback)
                text += " " + Localizer.L("rekey.deskFallback");
            return text;
        }
    }

    /// <summary>
    /// Any reason not listed here, including an empty one, reads as the unknown reason.
    /// </summary>
    private static string RekeyReasonKey(string reason) => reason switch
    {
        "KEY_AGE" => "rekey.reason.keyAge",
        "WEAK_KEY" => "rekey.reason.weakKey",
        "SUBJECT_CHANGED" => "rekey.reason.subjectChanged",
        "POLICY" => "rekey.reason.policy",
        _ => "rekey.reason.unknown"
    };

    /// <summary>There is a rekey to offer: the server requires one.</summary>
    public bool ShowRailRekey => _onlineStatus?.Rekey?.Required == true;

    /// <summary>
    /// The rail's rekey stage: done once the server has accepted the new key's
    /// request or the renewal has moved past it, active while the server waits
    /// for a new key.
    /// </summary>
    public StepState RailRekey
    {
        get
        {
            // With no status the rekey step is merely next.
            if (_onlineStatus is not { } s)
                return StepState.Next;
            // An accepted request counts as done whatever stage the server reports.
            if (s.Rekey is { CsrAccepted: true })
                return StepState.Done;
            return s.Stage switch
            {
                RenewalStage.KeyGenerationNeeded
                    or RenewalStage.SubmittedAwaitingPayment
                    or RenewalStage.CertificateReady
                    or RenewalStage.Installed => StepState.Done,

                RenewalStage.AwaitingRekey => StepState.Active,

                _ => StepState.Next
            };
        }
    }

    /// <summary>
    /// Whether the rekey notice is shown: a new key is required, none has been
    /// accepted yet, and the renewal is still waiting before its request.
    /// </summary>
    public bool ShowRekeyNotice =>
        ShowRailRekey && _onlineStatus is
        {
            // The extended property pattern needs Rekey to be non-null, so a status without a
            // rekey never shows the notice.
            Rekey.CsrAccepted: false,
            Stage: RenewalStage.AwaitingIdentification or
                   RenewalStage.AwaitingApproval or
                   RenewalStage.AwaitingRekey
        };

    /// <summary>
    /// Renews an enrollment with a new key, as the holder asked.
    /// </summary>
    public async Task RekeyAsync()
    {
        // Refused without a pending rekey, while busy, or while the update gate stands.
        if (_online is null || !_rekeyPending || _isBusy || !UpdateAllows())
            return;
        Begin("main.busy.rekey");
        // Cleared in the finally, so the flag never outlives the command.
        IsRekeyRunning = true;
        try
        {
            AppLog.Info("Renewing with a new key, as the holder asked");
            // A null result means there was nothing to apply, and the screen stays as it was.
            var result = await _online.RekeyAsync();
            if (result is not null)
                await ApplyAsync(result);
        }
        finally
        {
            IsRekeyRunning = false;
            ClearActivity();
            IsBusy = false;
            // OfferInstall fires only when ApplyAsync flagged a newly ready certificate, so a
            // failed rekey offers nothing.
            OfferInstall();
        }
    }

    /// <summary>
    /// True once the certificate a rekey replaced is still on the token --
    /// the new key is what renewed, so the one it replaced no longer has a job
    /// to do and only takes up room.
    /// </summary>
    public bool ShowOldCertificateNotice => _oldCertificate is not null;

    /// <summary>Raised once when there is a certificate to offer removing.</summary>
    public event Action? OldCertificateOffered;

    /// <summary>
    /// Empty when there is nothing to remove.
    /// </summary>
    public string OldCertificateBody => _oldCertificate is { } old
        ? Localizer.L("rekey.oldCertificate.body", old.Predecessor.DisplayName)
        : "";

    /// <summary>
    /// Deletes the certificate (and its key) a rekey replaced -- see
    /// OnlineRenewal.RemoveOldCertificateAsync.
    /// </summary>
    public async Task RemoveOldCertificateAsync()
    {
        // Captures the replaced certificate, so a later change to the field does not change what
        // is removed.
        if (_online is null || _oldCertificate is not { } old || _isBusy)
            return;
        Begin("main.busy.removeOld");
        try
        {
            AppLog.Info("Deleting the old certificate from the token, as the holder asked");
            var result = await _online.RemoveOldCertificateAsync(old);
            // Only a successful result marks the removal as completed.
            EndWork(result.Kind == StatusKind.Success);
            // The read-back may still show it; and once it has gone there is
            // nothing here to remember or to keep the list from bringing
            // straight back.
            SetOldCertificate(result.Replaced);
            // Once the predecessor is retired, its pair is forgotten, the store's copy is removed,
            // and the list is read again. The old certificate then does not come back through
            // RestoreOldCertificate.
            if (result.RetiredPredecessor is { } retired)
            {
                _oldCertificates?.Forget(retired.Thumbprint);
                await RemoveRetiredAsync(retired);
                await RefreshAsync();
            }
            // Set last, after the refresh, so this result is what the strip ends up showing.
            SetStatus(result.Kind, result.Message, result.Title);
        }
        finally
        {
            ClearActivity();
            IsBusy = false;
        }
    }

    /// <summary>
    /// The two notice properties read the field, so they are raised together with it.
    /// </summary>
    private void SetOldCertificate(ReplacedCertificate? old)
    {
        _oldCertificate = old;
        Raise(nameof(ShowOldCertificateNotice));
        Raise(nameof(OldCertificateBody));
    }

    /// <summary>
    /// Takes up anything earlier rekeys left on the tokens -- a certificate
    /// and key a finished renewal replaced.  Matched by listing rather than
    /// trusted, and the option to delete what is no longer there is cleared
    /// instead.
    /// </summary>
    private void RestoreOldCertificate(IReadOnlyList<RenewableCertificate> found)
    {
        // Without a memory there are no pairs to match.
        if (_oldCertificates is null)
            return;
        // Thumbprints are compared without regard to case. Pairs where neither certificate is
        // listed, or where only the predecessor is, stay remembered and change nothing.
        foreach (var pair in _oldCertificates.Pairs)
        {
            var predecessor = found.FirstOrDefault(
                c => string.Equals(c.Thumbprint, pair.Predecessor, StringComparison.OrdinalIgnoreCase));
            var successor = found.FirstOrDefault(
                c => string.Equals(c.Thumbprint, pair.Successor, StringComparison.OrdinalIgnoreCase));
            // The predecessor has gone while the successor is there, so the deletion is done and
            // the pair is dropped. The notice is cleared only when it was about this predecessor.
            if (predecessor is null && successor is not null)
            {
                AppLog.Info("The old certificate a rekey replaced is no longer listed; no longer offering to delete it");
                _oldCertificates.Forget(pair.Predecessor);
                if (string.Equals(_oldCertificate?.Predecessor.Thumbprint, pair.Predecessor,
                        StringComparison.OrdinalIgnoreCase))
                    SetOldCertificate(null);
            }
            else if (_oldCertificate is null && predecessor is not null && successor is not null)
            {
                AppLog.Info("The old certificate a rekey replaced is still on the token; offering to delete it");
                // Offered only when no notice is showing yet, so with several matching pairs the
                // first one found wins.
                SetOldCertificate(new ReplacedCertificate(predecessor, successor.Certificate.RawData));
            }
        }
    }

    /// <summary>
    /// An upper-case hex SHA-1 of the DER, in the form RestoreOldCertificate compares against the
    /// listed thumbprints.
    /// </summary>
    private static string ThumbprintOf(byte[] der)
        => Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(der));

    /// <summary>Offers the deletion once, after a renewal's full page of messages.</summary>
    private void OfferOldCertificate()
    {
        // Consumed on the first call, so the event fires at most once for each replacement.
        if (!_offerOldCertificate)
            return;
        _offerOldCertificate = false;
        if (_oldCertificate is not null)
            OldCertificateOffered?.Invoke();
    }

    /// <summary>
    /// True while a rekey is being run.
    /// </summary>
    public bool IsRekeyRunning
    {
        get => _rekeyRunning;
        // Raised on every set; nothing else reads it.
        private set { _rekeyRunning = value; Raise(nameof(IsRekeyRunning)); }
    }

    /// <summary>
    /// True when there is a recorded step to show.
    /// </summary>
    public bool HasOnlineProgress => _onlineStatus is not null;

    /// <summary>
    /// Each of these is false when there is no status.
    /// </summary>
    public bool OnlineIdentified => _onlineStatus?.IdentificationSatisfied == true;
    public bool OnlineReviewed => _onlineStatus?.Approved == true;
    /// <summary>
    /// Payment counts as paid only when it is both in and settled.
    /// </summary>
    public bool OnlinePaid => _onlineStatus is { PaymentIn: true, PaymentSettled: true };
    public bool OnlineInstalled => _onlineStatus?.Stage == RenewalStage.Installed;

    /// <summary>True while the programme is finishing on its own.</summary>
    public bool ShowPollingHint => _onlinePolling;

    /// <summary>
    /// The intro shows only while there is no progress, no step list and no question on screen.
    /// </summary>
    public bool ShowOnlineIntro =>
        !HasOnlineProgress && !ShowOnlineActivity &&
        !IsChoosingPeriod && !IsAskingDataChange && !IsBillingStep;

    /// <summary>Whether the rail leaves room for a payment step at all.</summary>
    public bool ShowRailPayment => _onlineStatus?.HasPaymentStep != false;
    /// <summary>
    /// The inverse, for bindings that can only show on true.
    /// </summary>
    public bool HideRailPayment => !ShowRailPayment;

    // Steps that are always performed show as done once performed, rather than
    // "next" forever.  The payment step is the exception: it is only shown as
    // done when it was genuinely performed or the server says payment is not
    // involved.
    public StepState RailVideo =>
        _onlineStatus?.IdentificationSatisfied == true
            ? StepState.Done
            : StepState.Active;

    /// <summary>
    /// Active until payment is both in and settled; never Next.
    /// </summary>
    public StepState RailPayment => OnlinePaid ? StepState.Done : StepState.Active;

    /// <summary>
    /// Identification and payment together: done only once the holder is
    /// identified and payment, where there is one, is settled.
    /// </summary>
    public StepState RailMerge =>
        RailVideo != StepState.Done || (ShowRailPayment && !_onlineStatus!.PaymentSettled)
            ? StepState.Next
            : StepState.Done;

    /// <summary>
    /// A note under the payment step on how payment stands or who pays; null
    /// when there is nothing to add.
    /// </summary>
    public string? RailPaymentNote
    {
        get
        {
            // Null when there is no status or no payment step.
            if (_onlineStatus is not { } s || !s.HasPaymentStep)
                return null;
            // The first matching case wins. A payment being confirmed is reported even when it is
            // also deferred, and a payment already in hides the payer note.
            return s switch
            {
                { PaymentBeingConfirmed: true } => Localizer.L("rail.payment.confirming"),
                { PaymentDeferred: true } => Localizer.L("rail.payment.later"),
                { PaymentIn: true } => null,
                { Payer: RenewalPayer.Organization } => Localizer.L("rail.payment.organization"),
                { Payer: RenewalPayer.Sicap } => Localizer.L("rail.payment.sicap"),
                _ => null
            };
        }
    }

    /// <summary>Whether there is anything to say there.</summary>
    public bool HasRailPaymentNote => RailPaymentNote != null;

    /// <summary>Whether the server says the holder has to visit a desk.</summary>
    public bool ShowDeskNotice => _onlineStatus?.DeskRequired == true;

    /// <summary>
    /// True when the certificate being renewed has expired, by the server's
    /// word or by the dates read off the token.
    /// </summary>
    public bool ShowPredecessorExpired =>
        _onlineStatus is { IsTerminal: false } and var status &&
        (status.PredecessorExpired ||
         (_selected?.Source.NotAfter is { } end && end <= _now()));

    /// <summary>
    /// What the screen shows when the certificate has lapsed and there is no
    /// order: when it lapsed and, where known, until when it is renewable.
    /// </summary>
    public string? ExpiredNotice => _expiredNotice is { } n
        ? n.RenewableUntil is { } limit
            ? Localizer.L("online.expiredNotice", HolderDate.Format(n.LapsedAt), HolderDate.Format(limit))
            : Localizer.L("online.expiredNotice.noLimit", HolderDate.Format(n.LapsedAt))
        : null;

    /// <summary>
    /// Hidden once the rail has progress to show instead.
    /// </summary>
    public bool ShowExpiredNotice => _expiredNotice is not null && !HasOnlineProgress;

    /// <summary>
    /// Called by the online flow when the certificate has lapsed without an order.
    /// </summary>
    void IRenewalOptionPicker.ShowExpiredCertificate(
        DateTimeOffset notAfter, DateTimeOffset? renewableUntil)
        => SetExpiredNotice((notAfter, renewableUntil));

    /// <summary>
    /// Null clears the notice; EndOnline and RenewOnlineAsync both do that.
    /// </summary>
    private void SetExpiredNotice((DateTimeOffset LapsedAt, DateTimeOffset? RenewableUntil)? notice)
    {
        _expiredNotice = notice;
        Raise(nameof(ExpiredNotice));
        Raise(nameof(ShowExpiredNotice));
    }

    /// <summary>
    /// Done once the server has approved the renewal; active while it reviews
    /// an identified holder; next before that.
    /// </summary>
    public StepState RailApproval =>
        _onlineStatus is { } s
            ? s.Approved ? StepState.Done : s.IdentificationSatisfied ? StepState.Active : StepState.Next
            : StepState.Next;

    /// <summary>
    /// Active while the certificate is being issued; done once it is ready or
    /// installed.
    /// </summary>
    public StepState RailIssued =>
        _onlineStatus?.Stage is
            RenewalStage.SubmittedAwaitingPayment or RenewalStage.KeyGenerationNeeded
            ? StepState.Active
            : _onlineStatus?.Stage is RenewalStage.CertificateReady or RenewalStage.Installed
                ? StepState.Done
                : StepState.Next;

    /// <summary>Active while the issued certificate waits to be installed; done once it is.</summary>
    public StepState RailInstalled => _onlineStatus?.Stage switch
    {
        RenewalStage.CertificateReady => StepState.Active,
        RenewalStage.Installed => StepState.Done,
        _ => StepState.Next
    };

    /// <summary>
    /// The order's product name and validity months: from the status once it
    /// names a product, otherwise from an existing order.
    /// </summary>
    private (string? Name, int? Months) OrderedPeriod =>
        _onlineStatus switch
        {
            { ProductId: not null } status => (status.ProductName, status.ValidityMonths),
            _ when _existingOrder is { } order => (order.ProductName, order.ValidityMonths),
            _ => (_onlineStatus?.ProductName, _onlineStatus?.ValidityMonths)
        };

    /// <summary>
    /// Positive months win, so 24 gives the two-year text. Without them the name is tried as a
    /// period; a name that cannot be read is shown as it is.
    /// </summary>
    public string? OnlinePeriodName
    {
        get
        {
            var (name, months) = OrderedPeriod;
            if (months is { } n && n > 0)
                return PeriodText.Duration(n);
            if (name is null)
                return null;
            // Old servers send only the name (for example "year_01"); the
            // holder should still see years and months.
            return PeriodText.MonthsFromName(name) is { } namedMonths
                ? PeriodText.Duration(namedMonths)
                : name;
        }
    }

    /// <summary>
    /// False when neither a name nor months are known.
    /// </summary>
    public bool HasOnlinePeriod => OnlinePeriodName is not null;

    /// <summary>
    /// Suppressed while choosing or confirming: what to do there is the very
    /// next heading on the page.
    /// </summary>
    public bool ShowOrderedPeriod =>
        HasOnlinePeriod && !IsChoosingPeriod && !IsAskingDataChange && !IsBillingStep;

    /// <summary>The screen is asking the holder something rather than showing a summary.</summary>
    public bool IsOrderStep => IsChoosingPeriod || IsAskingDataChange || IsBillingStep;

    /// <summary>
    /// Whether the rail's order detail block has a summary to show.
    /// </summary>
    public bool ShowOrderDetails => HasOnlineProgress || ShowOrderedPeriod || ShowInvoiceTo;

    /// <summary>
    /// A different object, even an equal one, counts as a change.
    /// </summary>
    public PeriodOption? SelectedPeriod
    {
        get => _selectedPeriod;
        set
        {
            if (ReferenceEquals(_selectedPeriod, value))
                return;
            _selectedPeriod = value;
            Raise();
            Raise(nameof(CanConfirmPeriod));
            // The warning depends on the selected option, so it is raised with it.
            Raise(nameof(ShowPayerWarning));
        }
    }

    /// <summary>
    /// Shown when the holder is about to volunteer to pay while another period
    /// offers someone else to meet it.
    /// </summary>
    public bool ShowPayerWarning
    {
        get
        {
            // For example, options where the holder pays for one year and the organisation pays
            // for two: choosing the one year shows the warning.
            return _selectedPeriod?.Option?.HolderPays == true &&
                PeriodOptions.Any(p => !p.Option.HolderPays);
        }
    }

    /// <summary>
    /// Also what Raise checks to move the window to the renewal page.
    /// </summary>
    public bool IsChoosingPeriod => _periodChoice is not null;

    /// <summary>True when the screen is showing the options a second time.</summary>
    public bool PeriodOfferedAgain => _periodOfferedAgain;

    /// <summary>
    /// Confirming needs both an open question and a choice.
    /// </summary>
    public bool CanConfirmPeriod => _periodChoice is not null && _selectedPeriod is not null;

    /// <summary>
    /// Called by the online flow. It returns the task the flow awaits, which is completed by
    /// ConfirmPeriod, CancelPeriod or a later question.
    /// </summary>
    Task<RenewalOption?> IRenewalOptionPicker.ChooseAsync(
        IReadOnlyList<RenewalOption> options, bool offeredAgain)
    {
        // A second question before the first was answered should not happen,
        // but must never leave the holder's programme waiting on itself.
        CompletePeriodChoice(null);
        // Cleared again here because CompletePeriodChoice only clears when a question was pending.
        PeriodOptions.Clear();

        // Only a duration that a single option has is named by it; where
        // several options share one, the duration alone cannot tell them apart.
        var uniqueMonths = options
            .Select(PeriodText.Months)
            .Where(m => m > 0)
            .GroupBy(m => m)
            .Where(g => g.Count() == 1)
            .Select(g => g.Key)
            .ToHashSet();

        // For options of 12, 12 and 24 months the set is {24}: only the two-year option is named
        // by its duration, and options of 0 months never are.
        foreach (var option in options)
            PeriodOptions.Add(new PeriodOption(option, uniqueMonths.Contains(PeriodText.Months(option))));

        _periodOfferedAgain = offeredAgain;
        // Continuations run asynchronously, so the flow waiting on this does not run inside the
        // holder's click that completes it.
        _periodChoice = new TaskCompletionSource<RenewalOption?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // The option the server marks as default is preselected. With none, nothing is selected
        // and Confirm stays off.
        SelectedPeriod = PeriodOptions.FirstOrDefault(p => p.Option.IsDefault);
        // Raising IsChoosingPeriod moves the window to the renewal page (see Raise).
        RaisePeriod();

        return _periodChoice.Task;
    }

    /// <summary>
    /// Only the period shown changes; no question is asked.
    /// </summary>
    void IRenewalOptionPicker.ShowExistingOrder(ExistingRenewalOrder order)
    {
        _existingOrder = order;
        RaiseOrderedPeriod();
    }

    /// <summary>Records the renewal's period for what remains of this renewal.</summary>
    public void ConfirmPeriod()
    {
        // Does nothing without an open question and a selection.
        if (!CanConfirmPeriod)
            return;
        CompletePeriodChoice(_selectedPeriod!.Option);
    }

    /// <summary>Leaves the renewal unfinished; nothing is sent.</summary>
    public void CancelPeriod() => CompletePeriodChoice(null);

    /// <summary>
    /// Everything is cleared and raised before the result is set, so the flow resumes against a
    /// screen with no question left. Null means the renewal is left unfinished.
    /// </summary>
    private void CompletePeriodChoice(RenewalOption? choice)
    {
        var pending = _periodChoice;
        if (pending is null)
            return;
        _periodChoice = null;
        _periodOfferedAgain = false;
        PeriodOptions.Clear();
        SelectedPeriod = null;
        RaisePeriod();
        // TrySetResult, because each question is completed at most once.
        pending.TrySetResult(choice);
    }

    public bool IsAskingDataChange => _dataQuestion is not null;

    /// <summary>
    /// The question and its explanation never show together.
    /// </summary>
    public bool ShowDataQuestion => _dataQuestion is not null && !_dataExplaining;

    /// <summary>Shown only once the "yes" side has been drilled into.</summary>
    public bool ShowDataExplanation => _dataQuestion is not null && _dataExplaining;

    /// <summary>The name to repeat, in the sentence being asked about.</summary>
    public string DataChangeHolderName => _dataHolderName;

    /// <summary>
    /// Only a true from the binding changes anything, so radio buttons clearing the other side do
    /// not erase the answer.
    /// </summary>
    public bool DataUnchangedSelected
    {
        get => _dataAnswer == false;
        set { if (value) SetDataAnswer(false); }
    }

    public bool DataChangedSelected
    {
        get => _dataAnswer == true;
        set { if (value) SetDataAnswer(true); }
    }

    /// <summary>
    /// Any earlier question is abandoned first, with null, before this one opens. The answer and
    /// explanation state start empty.
    /// </summary>
    Task<bool?> IRenewalOptionPicker.AskDataChangedAsync(string? holderName)
    {
        CompleteDataQuestion(null);
        var pending = new TaskCompletionSource<bool?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _dataQuestion = pending;
        // A missing name is shown as empty.
        _dataHolderName = holderName ?? "";
        _dataAnswer = null;
        _dataExplaining = false;
        RaiseDataQuestion();
        return pending.Task;
    }

    /// <summary>
    /// Confirms the unchanged case directly; the "Yes" case is an explanation
    /// first, then a deliberate "continue".
    /// </summary>
    public bool CanConfirmDataAnswer => _dataQuestion is not null && _dataAnswer is not null && !_dataExplaining;

    public void ConfirmDataAnswer()
    {
        // CanConfirmDataAnswer decides whether an answer can be confirmed yet.
        if (!CanConfirmDataAnswer)
            return;
        // "Changed" goes to the explanation first; "unchanged" completes at once with false.
        if (_dataAnswer == true)
        {
            _dataExplaining = true;
            RaiseDataQuestion();
        }
        else
            CompleteDataQuestion(false);
    }

    /// <summary>Proceeds with a changed-data request, after the explanation.</summary>
    public void ContinueDataChanged()
    {
        // Only from the explanation: true then reaches the flow.
        if (_dataExplaining)
            CompleteDataQuestion(true);
    }

    /// <summary>Back to choosing, without submitting a change request.</summary>
    public void BackFromDataChanged()
    {
        // Only from the explanation, which returns to the question with the answer kept.
        if (!_dataExplaining)
            return;
        _dataExplaining = false;
        RaiseDataQuestion();
    }

    /// <summary>
    /// Abandoning the question: nothing is submitted, the renewal is left
    /// unfinished.
    /// </summary>
    public void CancelDataQuestion() => CompleteDataQuestion(null);

    /// <summary>
    /// Ignored when no question is open or the answer is the same.
    /// </summary>
    private void SetDataAnswer(bool changed)
    {
        if (_dataQuestion is null || _dataAnswer == changed)
            return;
        _dataAnswer = changed;
        Raise(nameof(DataUnchangedSelected));
        Raise(nameof(DataChangedSelected));
        Raise(nameof(CanConfirmDataAnswer));
    }

    /// <summary>
    /// Everything is reset and raised before the flow gets the answer, as with the period question.
    /// </summary>
    private void CompleteDataQuestion(bool? answer)
    {
        var pending = _dataQuestion;
        if (pending is null)
            return;
        _dataQuestion = null;
        _dataAnswer = null;
        _dataExplaining = false;
        _dataHolderName = "";
        RaiseDataQuestion();
        pending.TrySetResult(answer);
    }

    /// <summary>
    /// Raises everything the data question affects, including the page switch through
    /// IsAskingDataChange.
    /// </summary>
    private void RaiseDataQuestion()
    {
        Raise(nameof(IsAskingDataChange));
        Raise(nameof(ShowDataQuestion));
        Raise(nameof(ShowDataExplanation));
        Raise(nameof(DataChangeHolderName));
        Raise(nameof(DataUnchangedSelected));
        Raise(nameof(DataChangedSelected));
        Raise(nameof(CanConfirmDataAnswer));
        Raise(nameof(ShowOnlineIntro));
        Raise(nameof(ShowActions));
        RaiseOrderedPeriod();
    }

    /// <summary>
    /// Whether the billing step opens on the bill's summary rather than on the
    /// form.
    /// </summary>
    public bool BillingSummaryFirst { get; init; }

    /// <summary>Whether the bill carries a box to put a campaign code in.</summary>
    public bool PromoOffered { get; init; }

    /// <summary>
    /// Also what Raise checks to switch to the renewal page.
    /// </summary>
    public bool IsBillingStep => _billingStep is not null;

    /// <summary>The steps are separate screens, not one scrolling page.</summary>
    public bool ShowBillingSummary => _billingStep is not null && !_billingEditing;
    /// <summary>
    /// A billing step shows either the summary or the form, never both, depending on
    /// _billingEditing.
    /// </summary>
    public bool ShowBillingForm => _billingStep is not null && _billingEditing;

    /// <summary>
    /// True when the holder cannot send the renewal as it stands -- the form
    /// then has no way out but completing it.
    /// </summary>
    public bool BillingRequired => _billingPrompt?.FormOnly == true;

    /// <summary>
    /// "Required" when the server has no billing yet; "incomplete" when it has some that is not
    /// enough.
    /// </summary>
    public string BillingRequiredText =>
        Localizer.L(_billingPrompt?.Current is null ? "billing.required" : "billing.incomplete");

    /// <summary>Whether changing the form would change an existing order.</summary>
    public bool ShowBillingChangeNote => _billingPrompt is { BeforeOrder: false };

    /// <summary>
    /// The way out of the form: back to the bill if there was one, or away from
    /// the renewal altogether if the form was the whole of the screen.
    /// </summary>
    public string BillingBackText =>
        Localizer.L(BillingRequired || !BillingSummaryFirst ? "button.cancel" : "billing.back");

    /// <summary>What the server will invoice, in the form's own shape.</summary>
    public BillingCard? BillingReview =>
        _billingPrompt?.Current is { } b ? new BillingCard(b) : null;

    /// <summary>
    /// Empty text means no error.
    /// </summary>
    public bool HasBillingServerError => BillingServerError.Length > 0;

    /// <summary>
    /// What is being invoiced, shown on the renewal screen once it is being
    /// asked about -- and kept there, locked, once the order has been placed.
    /// </summary>
    public BillingCard? InvoiceTo =>
        _billingShown is { } b ? new BillingCard(b) : null;

    /// <summary>
    /// Only once there is a bill to show, and never over one of the screens
    /// that are asking something else instead.
    /// </summary>
    public bool ShowInvoiceTo =>
        _billingShown is not null && !IsBillingStep && !IsChoosingPeriod &&
        !IsAskingDataChange && _onlineStatus?.HasPaymentStep != false;

    /// <summary>
    /// Locked and paid come from ShowBilling; paid is only ever true when locked.
    /// </summary>
    public bool InvoiceToLocked => _billingLocked;
    public string InvoiceToLockedText =>
        Localizer.L(_billingPaid ? "billing.locked.paid" : "billing.locked");

    /// <summary>
    /// Open while the bill is not locked, nothing else is running, and the
    /// server still allows the change.
    /// </summary>
    public bool CanChangeInvoiceTo =>
        ShowInvoiceTo && !_billingLocked && !_isBusy && _online?.CanChangeBilling == true;

    /// <summary>
    /// Asks again who is invoiced for the current order, and applies what the
    /// server answers.
    /// </summary>
    public async Task ChangeInvoiceToAsync()
    {
        // Needs the invoice card showing, unlocked and changeable, and the programme idle.
        if (_online is null || !CanChangeInvoiceTo)
            return;
        // Sets busy directly rather than through Begin, so any status on screen stays until the
        // result arrives.
        BusyMessage = Localizer.L("main.busy.online");
        IsBusy = true;
        try
        {
            AppLog.Info("Changing who is invoiced, as the holder asked");
            // The picker passed is this model, so the billing question comes back through
            // ReviewBillingAsync.
            var result = await _online.ChangeBillingAsync(this);
            if (result is not null)
                await ApplyAsync(result);
        }
        finally
        {
            ClearActivity();
            IsBusy = false;
        }
    }

    /// <summary>
    /// Opens the billing step after abandoning any earlier one, with null. The flow awaits the
    /// returned task.
    /// </summary>
    Task<BillingAnswer> IRenewalOptionPicker.ReviewBillingAsync(BillingPrompt prompt)
    {
        CompleteBillingStep(null);
        var pending = new TaskCompletionSource<BillingAnswer>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _billingStep = pending;
        _billingPrompt = prompt;
        // The form opens directly when summaries are not wanted, when the server allows only the
        // form, or when a draft is being reopened. Otherwise the summary opens first.
        _billingEditing = !BillingSummaryFirst || prompt.FormOnly || prompt.Draft is not null;
        // A remembered draft wins over the server's copy.
        BillingForm.Load(prompt.Draft ?? prompt.Current);
        // Only the server's own incomplete copy is checked on arrival; a
        // remembered draft reopens exactly as it was left.
        if (prompt is { Incomplete: true, Draft: null })
            BillingForm.TryRead();
        // The server's explanation, if any, is shown above the form.
        BillingServerError = prompt.Error ?? "";
        // Only an accepted code carries over; a rejected one is shown as its error instead.
        _promoApplied = prompt.Promo is { Accepted: true } keep ? keep : null;
        _promoCode = _promoApplied?.Code ?? "";
        _promoError = prompt.PromoError ?? "";
        RaiseBilling();
        return pending.Task;
    }

    /// <summary>
    /// Only changes what the invoice card shows; no question is asked.
    /// </summary>
    void IRenewalOptionPicker.ShowBilling(BillingData? billing, bool locked, bool paid)
    {
        _billingShown = billing;
        _billingLocked = locked;
        // Paid counts only when locked, so an unlocked bill never reads as paid.
        _billingPaid = locked && paid;
        RaiseBilling();
    }

    /// <summary>
    /// Accepts the bill as it stands -- not while a promotion code is still
    /// waiting to be looked up.
    /// </summary>
    public void KeepBilling()
    {
        // Refused while a typed code has no answer yet, so the holder cannot send one code and
        // keep another.
        if (!ShowBillingSummary || PromoPending)
            return;
        // A null billing means the bill as the server made it; the accepted code goes along with
        // it.
        CompleteBillingStep(new BillingAnswer(null, _promoApplied));
    }

    /// <summary>
    /// From the summary to the form, starting from the server's copy with no error shown.
    /// </summary>
    public void ChangeBilling()
    {
        if (!ShowBillingSummary)
            return;
        _billingEditing = true;
        BillingForm.Load(_billingPrompt!.Current);
        BillingServerError = "";
        RaiseBilling();
    }

    public void SaveBilling()
    {
        // As with keeping the bill, refused while a code is pending.
        if (!ShowBillingForm || PromoPending)
            return;
        // An incomplete form does not leave the screen at all, and is not sent
        // to be discovered to be incomplete -- see BillingForm.TryRead.
        if (BillingForm.TryRead() is not { } details)
            return;
        var current = _billingPrompt!.Current;
        // Compared after normalising, so a form saved without real changes sends null, meaning the
        // server's own bill.
        var changed = current == null || BillingRules.Normalize(current) != details;
        // Nothing changed means the bill as the server made it.
        CompleteBillingStep(new BillingAnswer(changed ? details : null, _promoApplied));
    }

    /// <summary>Whether the form offers a box for a campaign code at all.</summary>
    public bool ShowPromo => PromoOffered && _billingPrompt?.CheckPromo is not null;

    /// <summary>
    /// What the box holds.  Any change to it after an answer has come back is a
    /// different code, and the old answer is no longer about the text shown.
    /// </summary>
    public string PromoCode
    {
        // Null from a binding is treated as empty.
        get => _promoCode;
        set
        {
            value ??= "";
            if (_promoCode == value)
                return;
            _promoCode = value;
            // The answer follows the code it was asked about (see HasAppliedPromo).
            if (_promoApplied is not null && !SameCode(_promoApplied.Code, value))
                _promoApplied = null;
            // Any edit clears the last error, since it was about the text before.
            _promoError = "";
            RaisePromo();
        }
    }

    /// <summary>
    /// True only between sending a code and its answer.
    /// </summary>
    public bool IsCheckingPromo => _promoChecking;

    /// <summary>True while there is a code to look up and nothing for it yet.</summary>
    public bool CanApplyPromo =>
        ShowPromo && !_promoChecking &&
        _promoCode.Trim().Length > 0 && _promoApplied is null;

    /// <summary>
    /// The code as typed and what the server has answered about it have
    /// diverged: Continue would send one and keep the other.
    /// </summary>
    public bool PromoPending =>
        ShowPromo && (_promoChecking || (_promoCode.Trim().Length > 0 && _promoApplied is null));

    /// <summary>Continue is what takes the accepted code along.</summary>
    public bool CanContinueBilling => !PromoPending;

    /// <summary>
    /// Empty when there is no error.
    /// </summary>
    public string PromoError => _promoError;
    public bool HasPromoError => _promoError.Length > 0;

    /// <summary>Whether the server accepted the code.</summary>
    public bool HasAppliedPromo => _promoApplied is not null;

    /// <summary>Where a code is typed: not while a valid one is being shown instead.</summary>
    public bool ShowPromoEntry => ShowPromo && _promoApplied is null;

    /// <summary>What is happening while there is nothing else to report.</summary>
    public bool ShowPromoPendingHint => PromoPending && !_promoChecking && !HasPromoError;

    /// <summary>
    /// Empty without an accepted code. The campaign name, where the quote gives one, follows a
    /// middle dot.
    /// </summary>
    public string PromoAppliedText
    {
        get
        {
            if (_promoApplied is not { } applied)
                return "";
            var name = Localizer.L("promo.applied", applied.Code.Trim());
            return applied.Quote?.CampaignName is { } campaign ? $"{name} · {campaign}" : name;
        }
    }

    public string PromoPriceText =>
        _promoApplied?.Quote is { } quote
            ? quote.Free
                ? Localizer.L("promo.free")
                : quote.FinalTotal is { } total && quote.ListTotal is { } list
                    ? Localizer.L("promo.price",
                        PeriodText.Total(total, quote.Currency),
                        PeriodText.Total(list, quote.Currency))
                    : ""
            : "";

    /// <summary>
    /// False when the quote is missing, or is neither free nor has both totals.
    /// </summary>
    public bool HasPromoPrice => PromoPriceText.Length > 0;

    /// <summary>
    /// Looks the typed code up.  The answer is taken only while it is still
    /// the same code and the same screen it was asked about.
    /// </summary>
    public async Task ApplyPromoAsync()
    {
        // Needs a non-blank code that has no answer yet and no check already running.
        if (!CanApplyPromo)
            return;
        // The prompt and the trimmed code are captured, so the answer can be matched against them
        // once it arrives.
        var prompt = _billingPrompt!;
        var code = _promoCode.Trim();
        _promoChecking = true;
        _promoError = "";
        RaisePromo();
        var check = await prompt.CheckPromo!(code);
        // A different prompt means the billing step has closed or reopened meanwhile. That reset
        // already cleared the checking flag, so the answer is dropped.
        if (!ReferenceEquals(prompt, _billingPrompt))
            return;
        _promoChecking = false;
        // The answer is kept only when the box still holds the same code, ignoring spaces.
        // Otherwise checking stops, and the new text stays pending.
        if (SameCode(_promoCode, code))
        {
            // A rejected code keeps the server's error, or a general failure text when it gives
            // none.
            _promoApplied = check.Accepted ? check : null;
            _promoError = check.Accepted ? "" : check.Error ?? Localizer.L("promo.error.failed");
        }
        RaisePromo();
    }

    /// <summary>Takes the code back off without going anywhere else.</summary>
    public void RemovePromo()
    {
        // Not while a check runs, so its answer still finds the state it expects.
        if (!ShowPromo || _promoChecking)
            return;
        _promoApplied = null;
        _promoCode = "";
        _promoError = "";
        RaisePromo();
    }

    /// <summary>
    /// Trimmed and case-sensitive: " AB1" matches "AB1", but "ab1" does not.
    /// </summary>
    private static bool SameCode(string a, string b)
        => string.Equals(a.Trim(), b.Trim(), StringComparison.Ordinal);

    /// <summary>
    /// Every promotion property is raised together, so the box, hints and Continue stay in step.
    /// </summary>
    private void RaisePromo()
    {
        Raise(nameof(ShowPromo));
        Raise(nameof(PromoCode));
        Raise(nameof(IsCheckingPromo));
        Raise(nameof(CanApplyPromo));
        Raise(nameof(PromoPending));
        Raise(nameof(CanContinueBilling));
        Raise(nameof(PromoError));
        Raise(nameof(HasPromoError));
        Raise(nameof(HasAppliedPromo));
        Raise(nameof(ShowPromoEntry));
        Raise(nameof(ShowPromoPendingHint));
        Raise(nameof(PromoAppliedText));
        Raise(nameof(PromoPriceText));
        Raise(nameof(HasPromoPrice));
    }

    /// <summary>Leaves the renewal unfinished; nothing is sent.</summary>
    public void CancelBilling() => CompleteBillingStep(null);

    /// <summary>
    /// Out of the form: back to the bill's summary, or out of the renewal when
    /// the form is the whole of the screen.
    /// </summary>
    public void BackFromBillingForm()
    {
        // Only from the form.
        if (!ShowBillingForm)
            return;
        if (BillingRequired || !BillingSummaryFirst)
        {
            // The form is the whole of the screen: backing out of it is leaving
            // the renewal.
            CompleteBillingStep(null);
            return;
        }
        // Back to the summary, discarding the form's edits and any error.
        _billingEditing = false;
        BillingForm.Load(null);
        BillingServerError = "";
        RaiseBilling();
    }

    /// <summary>
    /// Clears the whole step and its promotion state before the flow receives the answer. Null
    /// leaves the renewal unfinished.
    /// </summary>
    private void CompleteBillingStep(BillingAnswer? answer)
    {
        var pending = _billingStep;
        if (pending is null)
            return;
        _billingStep = null;
        _billingPrompt = null;
        _billingEditing = false;
        BillingForm.Load(null);
        BillingServerError = "";
        _promoCode = "";
        _promoApplied = null;
        _promoError = "";
        _promoChecking = false;
        RaiseBilling();
        // Completed once; further calls find no pending step and return.
        pending.TrySetResult(answer);
    }

    /// <summary>Nothing was sent, so whatever was shown was not the renewal's bill.</summary>
    private void ForgetBilling()
    {
        // Ends any open billing step and also clears the invoice card and its lock.
        CompleteBillingStep(null);
        _billingShown = null;
        _billingLocked = false;
        _billingPaid = false;
        RaiseBilling();
    }

    /// <summary>
    /// Raises every billing, invoice and promotion property, plus the intro and period that depend
    /// on the step.
    /// </summary>
    private void RaiseBilling()
    {
        Raise(nameof(IsBillingStep));
        Raise(nameof(ShowBillingSummary));
        Raise(nameof(ShowBillingForm));
        Raise(nameof(BillingRequired));
        Raise(nameof(BillingRequiredText));
        Raise(nameof(ShowBillingChangeNote));
        Raise(nameof(BillingBackText));
        Raise(nameof(BillingReview));
        Raise(nameof(BillingServerError));
        Raise(nameof(HasBillingServerError));
        Raise(nameof(InvoiceTo));
        Raise(nameof(ShowInvoiceTo));
        Raise(nameof(InvoiceToLocked));
        Raise(nameof(InvoiceToLockedText));
        Raise(nameof(CanChangeInvoiceTo));
        RaisePromo();
        Raise(nameof(ShowOnlineIntro));
        Raise(nameof(ShowActions));
        RaiseOrderedPeriod();
    }

    public RenewalLink? IdentificationLink => _actions?.Identification;
    public RenewalLink? PaymentLink => _actions?.Payment;
    public bool HasIdentificationLink => IdentificationLink is not null;
    public bool HasPaymentLink => PaymentLink is not null;
    /// <summary>
    /// Links show only when no question has taken over the screen.
    /// </summary>
    public bool ShowActions =>
        (HasIdentificationLink || HasPaymentLink) &&
        !IsChoosingPeriod && !IsAskingDataChange && !IsBillingStep;

    /// <summary>
    /// These banners follow _safeNet, which only CheckSafeNetAsync changes.
    /// </summary>
    public bool ShowSafeNetMissing => _safeNet == SafeNetHealth.Missing;
    public bool ShowSafeNetDamaged => _safeNet == SafeNetHealth.Damaged;

    /// <summary>Opens SafeNet's download page rather than fetching anything silently.</summary>
    public void OpenSafeNetDownload()
    {
        // Without a link opener the button does nothing.
        if (_links is null)
            return;
        AppLog.Info("Opening the SafeNet Authentication Client download page");
        // When the browser cannot be opened, the address is put in the error so the holder can
        // type it.
        if (!_links.Open(SafeNetClient.DownloadUrl))
            SetStatus(StatusKind.Error,
                Localizer.L("safenet.openFailed", SafeNetClient.DownloadUrl));
    }

    /// <summary>Whether there is anything to install for, and nothing already running.</summary>
    public bool CanInstallSafeNet => _safeNetInstaller is not null && !_installingSafeNet;

    /// <summary>
    /// Read by the screen to show that setup is running.
    /// </summary>
    public bool IsInstallingSafeNet => _installingSafeNet;

    /// <summary>Runs the installer, after asking the holder.</summary>
    public Task InstallSafeNetAsync() =>
        RunSafeNetSetupAsync(i => i.InstallAsync(), "safenet.install");

    /// <summary>
    /// Puts the files SafeNet needs back, for when it is there but will not
    /// run.
    /// </summary>
    public Task RepairSafeNetAsync() =>
        RunSafeNetSetupAsync(i => i.RepairAsync(), "safenet.repair");

    /// <summary>
    /// Refused without an installer or while one is already running. The kind names the resource
    /// texts, such as "safenet.install.done".
    /// </summary>
    private async Task RunSafeNetSetupAsync(Func<ISafeNetInstaller, Task<SafeNetInstallOutcome>> run,
                                            string kind)
    {
        if (_safeNetInstaller is null || _installingSafeNet)
            return;
        _installingSafeNet = true;
        Raise(nameof(CanInstallSafeNet));
        Raise(nameof(IsInstallingSafeNet));
        SetStatus(StatusKind.Info, Localizer.L(kind + ".running"));
        try
        {
            var outcome = await run(_safeNetInstaller);
            switch (outcome)
            {
                case SafeNetInstallOutcome.Installed:
                    // The health is read again after installing, so the banner clears without a
                    // restart.
                    await CheckSafeNetAsync();
                    SetStatus(StatusKind.Success, Localizer.L(kind + ".done"));
                    break;
                case SafeNetInstallOutcome.RebootRequired:
                    await CheckSafeNetAsync();
                    SetStatus(StatusKind.Info, Localizer.L(kind + ".reboot"));
                    break;
                case SafeNetInstallOutcome.Cancelled:
                    SetStatus(StatusKind.Info, Localizer.L(kind + ".cancelled"));
                    break;
                // Busy has its own text whichever kind was asked for.
                case SafeNetInstallOutcome.Busy:
                    SetStatus(StatusKind.Error, Localizer.L("safenet.install.busy"));
                    break;
                // Any other outcome is reported as failed, with the download address.
                default:
                    SetStatus(StatusKind.Error,
                        Localizer.L(kind + ".failed", SafeNetClient.DownloadUrl));
                    break;
            }
        }
        finally
        {
            // Cleared in the finally, so an exception from the installer does not leave the button
            // disabled.
            _installingSafeNet = false;
            Raise(nameof(CanInstallSafeNet));
            Raise(nameof(IsInstallingSafeNet));
        }
    }

    /// <summary>Re-reads the library, so the banner clears (or appears) without a restart.</summary>
    private async Task CheckSafeNetAsync()
    {
        // Read on the runner, like the other token library calls. An unchanged health logs and
        // raises nothing.
        var health = await _runner.RunAsync(_safeNetHealth);
        if (health == _safeNet)
            return;
        _safeNet = health;
        AppLog.Info(health switch
        {
            SafeNetHealth.Missing => "SafeNet Authentication Client is not installed",
            SafeNetHealth.Damaged => "SafeNet Authentication Client is damaged (a provider DLL is missing or failed to load)",
            _ => "SafeNet Authentication Client is installed"
        });
        Raise(nameof(ShowSafeNetMissing));
        Raise(nameof(ShowSafeNetDamaged));
    }

    /// <summary>
    /// Opens the identification in the holder's own browser.
    /// </summary>
    public Task OpenIdentificationAsync() => OpenAsync(IdentificationLink, identification: true);

    /// <summary>Opens the payment in the browser.</summary>
    public Task OpenPaymentAsync() => OpenAsync(PaymentLink, identification: false);

    /// <summary>
    /// Fetches the handoff addresses again even though the current ones are
    /// still valid -- offered on screen when whatever the holder has been sent
    /// no longer works.
    /// </summary>
    public Task NewCodesAsync() => RefreshActionsAsync(force: true);

    /// <summary>
    /// Does nothing without a link or a link opener.
    /// </summary>
    private async Task OpenAsync(RenewalLink? link, bool identification)
    {
        if (link is null || _links is null)
            return;
        AppLog.Info("Opening the " + (identification ? "identification" : "payment") + " handoff in the browser");
        // When the browser cannot be opened, the note about the page being opened stays unset.
        if (!_links.Open(link.Url))
        {
            SetStatus(StatusKind.Error, Localizer.L("actions.openFailed"));
            return;
        }
        // Set only once; the note stays until EndOnline clears it.
        if (identification && !_identificationOpened)
        {
            _identificationOpened = true;
            Raise(nameof(IdentificationOpenedHere));
            Raise(nameof(ShowIdentificationOpenedNote));
        }
        // The holder is most likely to have just acted -- fetch the handoff's
        // new state now rather than waiting for the next programme action.
        await RefreshActionsAsync(force: true);
    }

    /// <summary>
    /// Fetches what the holder might do next -- identification and payment
    /// links -- for a renewal still being worked on.
    /// </summary>
    private async Task RefreshActionsAsync(bool force = false)
    {
        // Only one fetch at a time.
        if (_online is null || _fetchingActions)
            return;
        // Only renewals that are actually being worked on have anywhere to send
        // the holder.
        var status = _onlineStatus;
        // Without a status, once finished, with the certificate ready, or while not polling, there
        // is nowhere to send the holder, so the links are cleared.
        if (status is null || status.IsTerminal ||
            status.Stage == RenewalStage.CertificateReady || !_onlinePolling)
        {
            SetActions(null);
            return;
        }
        // The links are fetched again only when the renewal's state has
        // changed, a link has expired, or the caller insists.
        var fingerprint =
            $"{status.EnrollmentId}|{status.Stage}|{status.IdentificationSatisfied}|" +
            $"{status.PaymentIn}|{status.PaymentSettled}|{status.HasPaymentStep}";
        var now = new DateTimeOffset(_now());
        // A link whose ExpiresAt is at or before now counts as expired; a link without an expiry
        // never does.
        var expired = _actions is { } previous &&
                      (previous.Identification?.ExpiresAt <= now ||
                       previous.Payment?.ExpiresAt <= now);
        if (!force && !expired && fingerprint == _actionsFetchedFor)
            return;
        _fetchingActions = true;
        try
        {
            // The fetch runs while the status may change underneath it, which is why the reply is
            // checked again below.
            var actions = await _online.GetActionsAsync();
            // A reply that arrives after the renewal has moved on is stale and
            // would otherwise resurrect links for a finished purchase.
            if (_onlineStatus?.EnrollmentId != status.EnrollmentId || !_onlinePolling)
                return;
            // Stored together with the fingerprint it was fetched for.
            SetActions(actions, fingerprint);
        }
        finally
        {
            // Cleared even when the fetch throws, so later calls can try again.
            _fetchingActions = false;
        }
    }

    /// <summary>
    /// Clearing with null also clears the fingerprint, so the next refresh fetches.
    /// </summary>
    private void SetActions(RenewalActions? actions, string? fetchedFor = null)
    {
        _actions = actions;
        _actionsFetchedFor = fetchedFor;
        Raise(nameof(IdentificationLink));
        Raise(nameof(PaymentLink));
        Raise(nameof(HasIdentificationLink));
        Raise(nameof(HasPaymentLink));
        Raise(nameof(ShowActions));
        RaiseNextStep();
    }

    /// <summary>True while the step-by-step log has anything in it.</summary>
    public bool ShowOnlineActivity => OnlineActivity.Count > 0;

    /// <summary>
    /// Why the token's PIN is asked for during the current step; empty when
    /// it is not.
    /// </summary>
    public string OnlinePinNote
    {
        // Set by RebuildActivity from the current phase.
        get => _onlinePinNote;
        private set { _onlinePinNote = value; Raise(); Raise(nameof(HasOnlinePinNote)); }
    }

    public bool HasOnlinePinNote => _onlinePinNote.Length > 0;

    /// <summary>
    /// What kind of work is under way.
    /// </summary>
    public WorkKind Work
    {
        // A change of kind raises every text and timing that is read from it.
        get => _work;
        private set
        {
            if (_work == value)
                return;
            _work = value;
            Raise();
            Raise(nameof(WorkTitle));
            Raise(nameof(WorkBody));
            Raise(nameof(WorkDoneTitle));
            Raise(nameof(WorkTypicalSeconds));
            Raise(nameof(WorkShowDelaySeconds));
        }
    }

    /// <summary>
    /// True while a step of work is running, on the token or on the server.
    /// </summary>
    public bool IsWorking
    {
        // IsGeneratingKey is raised only when the work is key generation, since it is false for
        // every other kind.
        get => _working;
        private set
        {
            if (_working == value)
                return;
            _working = value;
            Raise();
            if (_work == WorkKind.GeneratingKey)
                Raise(nameof(IsGeneratingKey));
            Raise(nameof(ShowActivityProgress));
        }
    }

    /// <summary>
    /// True once a step has gone through to its end, until the next one
    /// starts -- what lets the screen show that something was completed even
    /// after it has stopped running.
    /// </summary>
    public bool IsWorkDone
    {
        // Cleared by StartWork and set by EndWork.
        get => _workDone;
        private set
        {
            if (_workDone == value)
                return;
            _workDone = value;
            Raise();
        }
    }

    /// <summary>
    /// For WorkKind.Server the key is "work.server.title".
    /// </summary>
    public string WorkTitle => Localizer.L(WorkKey + ".title");

    /// <summary>The phrase that reads naturally once it is known to be done.</summary>
    public string WorkDoneTitle => _work switch
    {
        WorkKind.GeneratingKey => Localizer.L("work.generatingKey.done"),
        WorkKind.Signing => Localizer.L("work.signing.done"),
        WorkKind.Installing => Localizer.L("work.installing.done"),
        WorkKind.RemovingOld => Localizer.L("work.removingOld.done"),
        WorkKind.RemovingUnused => Localizer.L("work.removingUnused.done"),
        _ => ""
    };

    /// <summary>
    /// For example, signing twice gives the signing body followed by the sign-twice note.
    /// </summary>
    public string WorkBody => _work switch
    {
        // A server step names what it waits for and nothing about how long it
        // takes: the portal only answers once it has finished.
        WorkKind.Server => Localizer.L("work.server.body", _serverStep),
        // A step that asks for the PIN twice says so.
        _ => Localizer.L(WorkKey + ".body")
             + (_workSecondPin ? " " + Localizer.L("activity.pinNote.signTwice") : "")
    };

    /// <summary>How long this kind of work usually takes, in seconds, for the progress bar.</summary>
    public double WorkTypicalSeconds => _work switch
    {
        WorkKind.GeneratingKey => 60,
        WorkKind.Server => 20,
        _ => 4
    };

    /// <summary>How long to wait before showing the bar at all, in seconds.</summary>
    public double WorkShowDelaySeconds => _work == WorkKind.Server ? 3 : 0;

    /// <summary>The base name of the resource holding this kind of step's text.</summary>
    private string WorkKey => _work switch
    {
        WorkKind.GeneratingKey => "work.generatingKey",
        WorkKind.Signing => "work.signing",
        WorkKind.Installing => "work.installing",
        WorkKind.RemovingOld => "work.removingOld",
        WorkKind.RemovingUnused => "work.removingUnused",
        _ => "work.server"
    };

    /// <summary>
    /// Only while key generation is running, not after it.
    /// </summary>
    public bool IsGeneratingKey => _working && _work == WorkKind.GeneratingKey;

    /// <summary>
    /// True once the server has been waited on for longer than SlowServerAfter.
    /// </summary>
    public bool ShowSlowServerHint => _serverSlow;

    /// <summary>
    /// These phases wait on the network; the token phases and the questions do not.
    /// </summary>
    private static bool WaitsOnServer(OnlinePhase phase) => phase is
        OnlinePhase.Contacting or OnlinePhase.Sending or
        OnlinePhase.Downloading or OnlinePhase.Acknowledging or OnlinePhase.Authorizing;

    /// <summary>
    /// Arms (or re-arms) the watch for a slow server after a phase change,
    /// and disarms it once the server is no longer the thing being waited on.
    /// </summary>
    private void WatchServer(OnlinePhase? phase)
    {
        // Any earlier timer is cancelled and the hint cleared before deciding whether to start a
        // new one.
        _slowWatch?.Cancel();
        _slowWatch = null;
        SetServerSlow(false);
        // Phases that do not wait on the server, and null, start no timer.
        if (phase is not { } p || !WaitsOnServer(p))
            return;
        var watch = _slowWatch = new CancellationTokenSource();
        // Not awaited. The timer runs on its own and is stopped only through the token.
        _ = SayWhenSlowAsync(watch.Token);
    }

    private async Task SayWhenSlowAsync(CancellationToken stillWaiting)
    {
        try
        {
            // Waits SlowServerAfter (ten seconds), unless the watch is cancelled first.
            await _wait(SlowServerAfter, stillWaiting);
        }
        catch (OperationCanceledException)
        {
            return; // The server answered, or the phase moved on: nothing to say.
        }
        // Checked again, in case a replacement wait returned normally after its cancellation.
        if (!stillWaiting.IsCancellationRequested)
            SetServerSlow(true);
    }

    /// <summary>
    /// Raised only when the value changes.
    /// </summary>
    private void SetServerSlow(bool slow)
    {
        if (_serverSlow == slow)
            return;
        _serverSlow = slow;
        Raise(nameof(ShowSlowServerHint));
    }

    /// <summary>True only once a key has been generated, not merely while generating one.</summary>
    public bool IsKeyCreated
    {
        // Set by EndWork at the end of a key generation, and cleared by StartWork at the start of
        // one.
        get => _keyCreated;
        private set
        {
            if (_keyCreated == value)
                return;
            _keyCreated = value;
            Raise();
        }
    }

    /// <summary>
    /// Whether the activity progress is shown: not while a step on the token
    /// is running.
    /// </summary>
    public bool ShowActivityProgress => !_working || _work == WorkKind.Server;

    /// <summary>
    /// Clears the done mark first, so a new step never shows the last one as completed.
    /// </summary>
    private void StartWork(WorkKind work, bool secondPin = false)
    {
        IsWorkDone = false;
        if (work == WorkKind.GeneratingKey)
            IsKeyCreated = false; // A regeneration starts from no key at all.
        // WorkBody is raised when the PIN note changes, even though Work itself may stay the same
        // kind.
        if (_workSecondPin != secondPin)
        {
            _workSecondPin = secondPin;
            Raise(nameof(WorkBody));
        }
        Work = work;
        IsWorking = true;
    }

    /// <summary>
    /// Ends only running work; a second call does nothing, which is why finally blocks can call it
    /// again.
    /// </summary>
    private void EndWork(bool done)
    {
        if (!_working)
            return;
        // Waiting on the server is never reported as a completed step.
        done &= _work != WorkKind.Server;
        if (_work == WorkKind.GeneratingKey)
            IsKeyCreated = done;
        IsWorkDone = done;
        IsWorking = false;
    }

    /// <summary>
    /// Changes what the server work's description says without ending it. The
    /// caller still owns the busy flag and clears it at the end of its own
    /// try/finally.
    /// </summary>
    private void WaitForServer(string step)
    {
        // The step text is updated even when the server work is already showing.
        _serverStep = step;
        Raise(nameof(WorkBody));
        if (_working && _work == WorkKind.Server)
            return; // Already shown, now naming what it is for.
        // Any token step before this one counts as completed before the server wait begins.
        EndWork(done: true); // The step before ended.
        StartWork(WorkKind.Server);
    }

    /// <summary>
    /// Null for phases that do not wait on the server; OnPhaseChanged then ends the current work
    /// instead.
    /// </summary>
    private static string? ServerStep(OnlinePhase phase) => phase switch
    {
        OnlinePhase.Contacting or OnlinePhase.Sending or OnlinePhase.Downloading or
        OnlinePhase.Acknowledging or OnlinePhase.Authorizing
            => Localizer.L(ActivityKey(phase)),
        _ => null
    };

    /// <summary>
    /// The kind of work a phase's step on the token is; null for phases that
    /// do not touch the token.
    /// </summary>
    private static WorkKind? WorkOf(OnlinePhase? phase) => phase switch
    {
        OnlinePhase.GeneratingKey => WorkKind.GeneratingKey,
        OnlinePhase.Signing => WorkKind.Signing,
        OnlinePhase.Installing => WorkKind.Installing,
        OnlinePhase.RemovingOld => WorkKind.RemovingOld,
        OnlinePhase.RemovingUnused => WorkKind.RemovingUnused,
        _ => null
    };

    /// <summary>Starts the work the current phase does on the token.</summary>
    private void OnTokenWorkStarted()
    {
        // A token-work event outside a token phase starts nothing.
        if (WorkOf(_phase) is not { } work)
            return;
        // Signing asks for the PIN twice when OnlineRenewal says so, which puts the note into
        // WorkBody.
        StartWork(work, work == WorkKind.Signing && (_online?.SigningTwice ?? false));
        RebuildActivity();
    }

    /// <summary>
    /// Stopped work is not counted as done; the completed mark comes from the next phase change.
    /// </summary>
    private void OnTokenWorkStopped()
    {
        if (!_working)
            return;
        EndWork(done: false);
        RebuildActivity();
    }

    /// <summary>
    /// Runs for every phase the online flow reports. It keeps the state that RebuildActivity and
    /// the work card read.
    /// </summary>
    private void OnPhaseChanged(OnlinePhase phase)
    {
        // Confirming the bill either follows the upload or precedes it; which
        // it is, is what the steps below remember.
        if (phase == OnlinePhase.ConfirmingBilling)
            _billingAfterUpload = _phase == OnlinePhase.Sending;
        // Sending right after the bill means the bill came first, before the upload.
        if (phase == OnlinePhase.Sending && _phase == OnlinePhase.ConfirmingBilling)
            _billingAfterUpload = false;

        // Authorizing only happens in a rekey, so a Sending after it is the
        // rekey's own upload.
        if (phase == OnlinePhase.Authorizing)
            _rekeying = true;

        // Only a real change of phase starts a server wait or ends the token work. A repeated
        // phase just redraws.
        if (phase != _phase)
        {
            var step = ServerStep(phase);
            if (step is not null)
                WaitForServer(step);
            else
                EndWork(done: true);
        }
        // Stored before the asked flags and the rebuild, which read it.
        _phase = phase;
        if (phase == OnlinePhase.ChoosingPeriod)
            _periodAsked = true;
        if (phase == OnlinePhase.ConfirmingData)
            _dataAsked = true;
        if (phase == OnlinePhase.ConfirmingBilling)
            _billingAsked = true;
        // The watch is re-armed after the rebuild, for the new phase.
        RebuildActivity();
        WatchServer(phase);
    }

    /// <summary>
    /// Called in every online command's finally. It forgets the run's phases and flags, ends any
    /// work as not done, empties the list and stops the timer.
    /// </summary>
    private void ClearActivity()
    {
        _phase = null;
        _periodAsked = false;
        _dataAsked = false;
        _billingAsked = false;
        _billingAfterUpload = false;
        _rekeying = false;
        EndWork(done: false);
        RebuildActivity();
        WatchServer(null);
    }

    /// <summary>
    /// Rebuilds the step-by-step display from the steps already known: earlier
    /// ones marked done, the current one marked working, later ones plain.
    /// </summary>
    private void RebuildActivity()
    {
        // Cleared and refilled on each call rather than updated in place.
        OnlineActivity.Clear();
        if (_phase is { } current)
        {
            var ownSteps = SendPhases;
            // The current phase chooses which sequence is drawn: install, removal, cleanup, rekey,
            // or otherwise the send steps filtered to what was asked.
            if (InstallPhases.Contains(current))
                ownSteps = InstallPhases;
            else if (current == OnlinePhase.RemovingOld)
                ownSteps = RemovalPhases;
            else if (current == OnlinePhase.RemovingUnused)
                ownSteps = CleanupPhases;
            else if (current is OnlinePhase.Authorizing or OnlinePhase.GeneratingKey ||
                (current == OnlinePhase.Sending && _rekeying))
                ownSteps = RekeyPhases;
            else
                ownSteps = SendPhases
                    .Where(p => p is not OnlinePhase.ChoosingPeriod || _periodAsked)
                    .Where(p => p is not OnlinePhase.ConfirmingData || _dataAsked)
                    .Where(p => p is not OnlinePhase.ConfirmingBilling || (_billingAsked && !_billingAfterUpload))
                    // A bill confirmed after the upload is shown after it, in
                    // the order it happens.
                    .Concat(_billingAfterUpload ? [OnlinePhase.ConfirmingBilling] : [])
                    .ToArray();

            // For example, with Signing current in the send steps Checking, Contacting and
            // Signing, the first two are done, Signing is active and the rest are next. A phase
            // not in the list gives -1, so every step is next.
            var active = Array.IndexOf(ownSteps, current);
            for (var i = 0; i < ownSteps.Length; i++)
            {
                var state = i < active ? StepState.Done : i == active ? StepState.Active : StepState.Next;
                // A current step on the token that is not yet working is
                // waiting on the holder's PIN.
                var waitingForPin = state == StepState.Active && !_working &&
                    ownSteps[i] is OnlinePhase.Signing or OnlinePhase.Installing or
                        OnlinePhase.GeneratingKey or OnlinePhase.RemovingOld or OnlinePhase.RemovingUnused;
                // A resumed renewal's signing is named as resuming.
                var activity = ownSteps[i] == OnlinePhase.Signing && (_online?.Resuming ?? false)
                    ? "activity.resuming"
                    : ActivityKey(ownSteps[i]);
                // The second text is the PIN note for an active token step that has not started
                // working yet, and null otherwise.
                OnlineActivity.Add(new ActivityStep(
                    Localizer.L(activity),
                    waitingForPin ? Localizer.L("activity.waitingPin") : null,
                    state));
            }
        }
        // Only while the token is actually being asked for something.
        OnlinePinNote = _phase switch
        {
            OnlinePhase.Signing
                => Localizer.L(_online?.Resuming == true
                    ? "activity.pinNote.resume"
                    : "activity.pinNote.sign")
                   + (_online?.SigningTwice == true
                       ? " " + Localizer.L("activity.pinNote.signTwice")
                       : ""),
            OnlinePhase.Installing => Localizer.L("activity.pinNote.install"),
            OnlinePhase.RemovingOld => Localizer.L("activity.pinNote.removeOld"),
            OnlinePhase.RemovingUnused => Localizer.L("activity.pinNote.cleanup"),
            OnlinePhase.GeneratingKey when !_working => Localizer.L("activity.pinNote.rekey"),
            _ => ""
        };
        // The list's emptiness drives these four properties, so they are raised after every
        // rebuild.
        Raise(nameof(ShowOnlineActivity));
        Raise(nameof(ShowRenewOnlineButton));
        Raise(nameof(ShowBusyLine));
        Raise(nameof(ShowOnlineIntro));
    }

    /// <summary>
    /// Any phase not named falls to the acknowledging text.
    /// </summary>
    private static string ActivityKey(OnlinePhase phase) => phase switch
    {
        OnlinePhase.CheckingToken => "activity.checkingToken",
        OnlinePhase.Contacting => "activity.contacting",
        OnlinePhase.ChoosingPeriod => "activity.choosing",
        OnlinePhase.ConfirmingData => "activity.confirmingData",
        OnlinePhase.Signing => "activity.signing",
        OnlinePhase.Sending => "activity.sending",
        OnlinePhase.ConfirmingBilling => "activity.confirmingBilling",
        OnlinePhase.Downloading => "activity.downloading",
        OnlinePhase.Installing => "activity.installing",
        OnlinePhase.Authorizing => "activity.authorizing",
        OnlinePhase.GeneratingKey => "activity.generatingKey",
        OnlinePhase.RemovingOld => "activity.removingOld",
        OnlinePhase.RemovingUnused => "activity.removingUnused",
        _ => "activity.acknowledging"
    };

    /// <summary>The most recent request generated, kept so the holder can get back to it.</summary>
    public string? LastRequest
    {
        // Set only by a finished file request.
        get => _lastRequest;
        private set { _lastRequest = value; Raise(); Raise(nameof(HasLastRequest)); }
    }

    /// <summary>
    /// False until the first request is made.
    /// </summary>
    public bool HasLastRequest => _lastRequest is not null;

    /// <summary>Reads the certificate list off the tokens plugged in right now.</summary>
    public async Task RefreshAsync()
    {
        // A second call while listing simply returns; it does not wait for the first to finish.
        if (_listing)
            return;
        _listing = true;
        IReadOnlyList<RenewableCertificate> found;
        try
        {
            // PKCS#11 calls can block indefinitely while SafeNet waits for a
            // native dialog, so they never touch the UI thread.
            var began = _now();
            // The store's list runs on the runner. The elapsed time is logged with the count.
            found = await _runner.RunAsync(_store.ListRenewable);
            AppLog.Info($"Listed {found.Count} certificate(s) on plugged-in tokens in {(_now() - began).TotalMilliseconds:F0} ms");
        }
        catch (Exception exception)
        {
            AppLog.Error("Listing certificates failed", exception);
            SetStatus(StatusKind.Error, Localizer.L("status.store.failed", exception.Message));
            // On failure the list is left as it was and SafeNet is not checked. The finally still
            // clears the flags.
            return;
        }
        finally
        {
            _listing = false;
            IsScanning = false;
        }

        // Applied only after a successful listing.
        Apply(found);

        // Checked with the listing: the library can stop being there for the
        // same reason anything else can.
        await CheckSafeNetAsync();
    }

    /// <summary>
    /// Looks at the tokens again, quietly, and only redraws the list if what is
    /// there is different.  Called on a timer, so the whole list must not be
    /// thrown away and redrawn each time.
    /// </summary>
    public async Task RefreshIfChangedAsync()
    {
        // Skipped while any command, listing or recovery runs, so the timer never competes with
        // the holder's own work.
        if (_isBusy || _listing || (Recovery?.IsBusy ?? false))
            return;
        _listing = true;
        try
        {
            var found = await _runner.RunAsync(_store.ListRenewable);
            // Redrawn only when the thumbprints, or their order, differ from the last list
            // applied.
            if (Fingerprint(found) != _storeFingerprint)
                Apply(found);
            await CheckSafeNetAsync();
        }
        catch (Exception exception)
        {
            // Only logged; polling does not put errors on the screen.
            AppLog.Error("Polling the certificate list failed", exception);
        }
        finally
        {
            _listing = false;
            IsScanning = false;
        }
    }

    /// <summary>
    /// Rebuilds the whole list from what was found, keeping the selection where possible.
    /// </summary>
    private void Apply(IReadOnlyList<RenewableCertificate> found)
    {
        // The selected thumbprint is kept, since every item object is replaced.
        var keep = _selected?.Thumbprint;
        var now = _now();
        _refreshing = true;
        try
        {
            Certificates.Clear();
            foreach (var cert in found)
                Certificates.Add(new CertificateItem(cert, now));
            _storeFingerprint = Fingerprint(found);

            // The old selection wins, then a certificate with an open order, then the first one.
            // An empty list selects null.
            SelectedCertificate = Certificates.FirstOrDefault(c => c.Thumbprint == keep)
                ?? Certificates.FirstOrDefault(c => _online?.HasOpenOrder(c.Thumbprint) == true)
                ?? Certificates.FirstOrDefault();
        }
        finally
        {
            // Cleared before the check below, which ends the session itself when needed.
            _refreshing = false;
        }

        // A removed certificate carries its session away with it.
        if (_selected?.Thumbprint != keep)
            EndOnline();

        // The old certificate is offered again until it is actually gone --
        // this is the only place the answer comes fresh from the token.
        RestoreOldCertificate(found);

        // The count-based properties are raised once, after the list is complete.
        Raise(nameof(HasCertificates));
        Raise(nameof(HasOneCertificate));
        Raise(nameof(HasManyCertificates));
        Raise(nameof(NoCertificates));
    }

    /// <summary>
    /// Generates the request for the selected certificate. Nothing is saved: the
    /// holder decides where it goes.
    /// </summary>
    public async Task<string?> GenerateRequestAsync()
    {
        // Refused with nothing selected, while busy, or while the update gate stands.
        var target = _selected;
        if (target is null || _isBusy || !UpdateAllows())
            return null;
        Begin("main.busy.request");

        try
        {
            AppLog.Info($"Generating request for {target.Thumbprint} via '{target.ProviderName}'");
            // The PKCS#11 signing call blocks while the pad is asked for: it must
            // not be made on the UI thread, or that dialog can never appear.
            var needsPin = await _runner.RunAsync(() => _builder.RequiresPin(target.Source));
            // PinGate runs CreateRequest with the PIN when one is needed. The two callbacks start
            // and stop the signing work card around it, and the signing note says twice when the
            // builder wraps file requests.
            var (finished, pem) = await _pin.RunAsync(
                needsPin,
                PinRequest.ForRequest(target.DisplayName, _builder.WrapsFileRequests, online: false),
                pin => _builder.CreateRequest(target.Source, pin),
                () =>
                {
                    BusyMessage = Localizer.L("main.busy.signing");
                    StartWork(WorkKind.Signing, _builder.WrapsFileRequests);
                },
                () => EndWork(done: false));
            EndWork(done: finished);
            // An unfinished run means the holder cancelled the PIN, which is reported as
            // information, not as an error.
            if (!finished)
            {
                SetStatus(StatusKind.Info, Localizer.L("status.request.cancelled"));
                return null;
            }
            // The request is also kept in LastRequest, so the holder can get back to it.
            LastRequest = pem;
            return pem;
        }
        catch (Exception exception)
        {
            AppLog.Error("Request generation failed", exception);
            SetStatus(StatusKind.Error, Localizer.L("status.request.failed", exception.Message));
            return null;
        }
        finally { EndWork(done: false); IsBusy = false; }
    }

    /// <summary>Saves the request where the holder has chosen.</summary>
    public void SaveRequest(string path, string pem)
    {
        try
        {
            // Overwrites any existing file at the path.
            File.WriteAllText(path, pem);
            AppLog.Info("Request saved to " + path);
            SetStatus(StatusKind.Success, Localizer.L("status.request.saved", path));
        }
        catch (Exception exception)
        {
            AppLog.Error("Saving the request failed", exception);
            SetStatus(StatusKind.Error, Localizer.L("status.request.failed", exception.Message));
        }
    }

    /// <summary>The holder went back without saving or copying: say so plainly.</summary>
    public void ReportRequestNotSaved()
        => SetStatus(StatusKind.Info, Localizer.L("status.request.notSaved"));

    /// <summary>The request is on the clipboard: say what that is for, and that it is done.</summary>
    public void ReportRequestCopied()
        => SetStatus(StatusKind.Success, Localizer.L("status.request.copied"));

    /// <summary>Installs the certificate in the response file onto the plugged-in token.</summary>
    public async Task InstallAsync(string responseFile)
    {
        // A response file can be installed without a selection; only being busy refuses it.
        if (_isBusy)
            return;
        Begin("main.busy.install");

        try
        {
            AppLog.Info("Installing response " + responseFile);
            // As with signing, the token must not be touched on the UI thread.
            var info = await _runner.RunAsync(() => _installer.Inspect(responseFile));
            var (finished, _) = await _pin.RunAsync(
                info.RequiresPin,
                PinRequest.ForInstall(info.CertificateName),
                pin => { _installer.Install(responseFile, pin); return true; },
                () => StartWork(WorkKind.Installing),
                () => EndWork(done: false));
            EndWork(done: finished);
            if (!finished)
            {
                SetStatus(StatusKind.Info, Localizer.L("status.install.cancelled"));
                return;
            }
            // The list is read again before success is reported, so the new certificate is shown.
            await RefreshAsync();
            SetStatus(StatusKind.Success, Localizer.L("status.install.done"));
        }
        catch (Exception exception)
        {
            AppLog.Error("Installing the response failed", exception);
            SetStatus(StatusKind.Error, Localizer.L("status.install.failed", exception.Message));
        }
        finally { EndWork(done: false); IsBusy = false; }
    }

    /// <summary>
    /// Renews the selected certificate over the internet. An outcome of "keep
    /// polling" leaves PollOnlineAsync running until the server finishes with the renewal.
    /// </summary>
    public async Task RenewOnlineAsync()
    {
        // The target is captured before the awaits, so the renewal stays on one certificate.
        var target = _selected;
        if (_online is null || target is null || _isBusy || !UpdateAllows())
            return;
        Begin("main.busy.online");
        try
        {
            AppLog.Info($"Online renewal for {target.Thumbprint} via '{target.ProviderName}'");
            // Everything left from an earlier attempt is reset before starting: order, cancelled
            // rekey, full token, rekey notice, expired notice and the bill.
            _existingOrder = null;
            _rekeyCancelled = false;
            TokenFull = false;
            // A renewal's notices describe the attempt being discussed, and a
            // fresh one is a fresh attempt.
            IsRekeyPending = false;
            RaiseOrderedPeriod();
            SetExpiredNotice(null);
            // A bill from a previous renewal must not be shown against this
            // one's order.
            ForgetBilling();
            // This model is passed as the picker, so the flow's questions come back here while the
            // task runs.
            var result = await _online.StartAsync(target.Source, _now(), this);
            await ApplyAsync(result);
        }
        finally
        {
            // Any question still open is answered with null, so nothing waits on a finished
            // command. Then the deferred offers fire, in order: install, rekey, old certificate.
            CompletePeriodChoice(null);
            CompleteDataQuestion(null);
            CompleteBillingStep(null);
            ClearActivity();
            IsBusy = false;
            OfferInstall();
            AnnounceRekeyDue();
            OfferOldCertificate();
        }
    }

    /// <summary>
    /// Checks on an in-progress renewal, on a timer or as the holder asked.
    /// </summary>
    public async Task PollOnlineAsync(bool asked = false)
    {
        // Only with a live session and while idle, so the timer and the holder's refresh never
        // overlap another command.
        if (_online is null || !_online.HasSession || _isBusy)
            return;
        BusyMessage = Localizer.L("main.busy.online");
        IsBusy = true;
        // A poll the holder asked for shows the server card at once; a timed poll stays quiet
        // until a phase is reported.
        if (asked)
            // Shown at once: the holder asked.
            WaitForServer(Localizer.L("activity.refreshing"));
        try
        {
            var result = await _online.PollAsync();
            // Null means there was nothing new to apply.
            if (result is not null)
                await ApplyAsync(result);
        }
        finally
        {
            ClearActivity();
            IsBusy = false;
            OfferInstall();
            AnnounceRekeyDue();
            OfferOldCertificate();
        }
    }

    /// <summary>
    /// Installs the renewed certificate, as the holder asked.
    /// </summary>
    public async Task InstallReadyCertificateAsync()
    {
        // Only while a certificate is ready and nothing runs.
        if (_online is null || !_certificateReady || _isBusy)
            return;
        Begin("main.busy.install");
        try
        {
            AppLog.Info("Installing the ready certificate, as the holder asked");
            var result = await _online.InstallReadyAsync();
            if (result is not null)
                await ApplyAsync(result);
        }
        finally
        {
            ClearActivity();
            IsBusy = false;
            // No install offer here, since the holder is already installing.
            OfferOldCertificate();
        }
    }

    /// <summary>Offers an install now nothing else is being shown, if one is wanted.</summary>
    private void OfferInstall()
    {
        // Consumed whether or not it fires, so a later command does not offer it again.
        if (!_offerInstall)
            return;
        _offerInstall = false;
        if (_certificateReady)
            InstallOffered?.Invoke();
    }

    /// <summary>
    /// Sends the holder to the rekey step, now that the step which found it
    /// has ended.
    /// </summary>
    private void AnnounceRekeyDue()
    {
        // Fires only if the rekey is still pending now that the command has ended.
        if (!_rekeyDue)
            return;
        _rekeyDue = false;
        if (_rekeyPending)
            RekeyDue?.Invoke();
    }

    private async Task ApplyAsync(OnlineRenewalResult result)
    {
        // Readiness and rekey come from the session rather than from the result. Only a change
        // from not-ready to ready, or from no rekey to rekey, sets up the deferred offers.
        var certificateReady = _online?.HasReadyCertificate == true;
        if (certificateReady && !_certificateReady)
            _offerInstall = true;
        IsCertificateReady = certificateReady;
        var rekeyWaiting = _online?.HasPendingRekey == true;
        if (rekeyWaiting && !_rekeyPending)
            _rekeyDue = true;
        IsRekeyPending = rekeyWaiting;
        // A cancelled rekey stays marked as long as the rekey is still waiting.
        _rekeyCancelled = result.RekeyCancelled || (_rekeyCancelled && rekeyWaiting);
        TokenFull = result.TokenFull;
        RaiseNextStep();

        // A finished renewal gets a fresh look at the tokens.
        if (result.Status?.Stage == RenewalStage.Installed)
            await RefreshAsync();

        // A rekey that replaced a certificate is offered the old one's
        // deletion -- held until now so it follows the renewal's full page of
        // messages rather than interrupting one.
        if (result.Replaced is { } replaced)
        {
            // The pair is remembered by thumbprint, so a later start can offer the deletion again
            // (see RestoreOldCertificate).
            _oldCertificates?.Remember(replaced.Predecessor.Thumbprint,
                ThumbprintOf(replaced.SuccessorDer));
            SetOldCertificate(replaced);
            _offerOldCertificate = true;
        }
        // A result without a status keeps the last one.
        if (result.Status is not null)
            SetOnlineStatus(result.Status);
        OnlinePolling = result.KeepPolling;
        // Once the screen's own buttons are the thing to do, the message says
        // nothing new.
        if ((certificateReady && result.Kind == StatusKind.Success) ||
            (rekeyWaiting && result.Kind == StatusKind.Info && !result.RekeyCancelled))
            ClearStatus();
        else
        {
            // A rekeyed certificate that is already installed adds the note about plugging the
            // token in again.
            if (rekeyWaiting && result.Kind == StatusKind.Success &&
                result.Status?.Stage == RenewalStage.Installed)
            {
                SetStatus(result.Kind, result.Message + " " + Localizer.L("rekey.installed.replug"), result.Title);
            }
            else
                SetStatus(result.Kind, result.Message, result.Title, result.IsStage);
        }
        // The links are fetched last, after the status and polling flag they depend on are set.
        await RefreshActionsAsync();
    }

    /// <summary>Removes the store's copy of the certificate a rekey replaced; a failure is only logged.</summary>
    private async Task RemoveRetiredAsync(RenewableCertificate retired)
    {
        try
        {
            // The removal is wrapped to return a value for the runner.
            await _runner.RunAsync(() => { _store.Remove(retired.Thumbprint); return true; });
        }
        catch (Exception exception)
        {
            // Only logged; the removal's own result is still what is reported.
            AppLog.Error("Removing the store copy of the replaced certificate failed", exception);
        }
    }

    /// <summary>
    /// Drops an in-progress online session, whether because the selection
    /// changed or the token was unplugged.
    /// </summary>
    private void EndOnline()
    {
        // Resets the session first, then abandons any open question with null, so nothing waits on
        // a certificate that is no longer selected.
        _online?.Reset();
        // Either question is about the order about to be renewed; one left over
        // from a previous certificate's renewal would be asked about that one.
        CompletePeriodChoice(null);
        CompleteDataQuestion(null);
        ForgetBilling();
        OnlinePolling = false;
        IsCertificateReady = false;
        _offerInstall = false;
        IsRekeyPending = false;
        _rekeyDue = false;
        _rekeyCancelled = false;
        TokenFull = false;
        _existingOrder = null;
        SetExpiredNotice(null);
        _identificationOpened = false;
        Raise(nameof(IdentificationOpenedHere));
        Raise(nameof(ShowIdentificationOpenedNote));
        // The links are cleared with their fingerprint, so the next renewal fetches new ones.
        SetActions(null);
        // The status belongs to the certificate that was selected; none of it
        // says anything about another one.
        SetOnlineStatus(null);
    }

    private void SetOnlineStatus(RenewalStatus? status)
    {
        // Every property that reads the status is raised together with it.
        _onlineStatus = status;
        Raise(nameof(HasOnlineProgress));
        Raise(nameof(OnlineIdentified));
        Raise(nameof(OnlineReviewed));
        Raise(nameof(OnlinePaid));
        Raise(nameof(OnlineInstalled));
        Raise(nameof(ShowOnlineIntro));
        Raise(nameof(RailVideo));
        Raise(nameof(ShowRailPayment));
        Raise(nameof(HideRailPayment));
        Raise(nameof(RailPayment));
        Raise(nameof(RailPaymentNote));
        Raise(nameof(HasRailPaymentNote));
        Raise(nameof(ShowDeskNotice));
        Raise(nameof(ShowPredecessorExpired));
        Raise(nameof(ShowExpiredNotice));
        Raise(nameof(RailMerge));
        Raise(nameof(RailApproval));
        Raise(nameof(RailIssued));
        Raise(nameof(RailInstalled));
        Raise(nameof(RailRekey));
        Raise(nameof(ShowRailRekey));
        Raise(nameof(ShowRekeyNotice));
        Raise(nameof(RekeyBody));
        RaiseOrderedPeriod();
        RaiseNextStep();
    }

    private void RaisePeriod()
    {
        // Raises the question state, the intro and actions it hides, and the page switch through
        // IsChoosingPeriod.
        Raise(nameof(IsChoosingPeriod));
        Raise(nameof(PeriodOfferedAgain));
        Raise(nameof(CanConfirmPeriod));
        Raise(nameof(ShowOnlineIntro));
        Raise(nameof(ShowActions));
        RaiseOrderedPeriod();
    }

    private void RaiseOrderedPeriod()
    {
        // These read the status, the existing order and the questions, so any of them changing
        // calls this.
        Raise(nameof(OnlinePeriodName));
        Raise(nameof(HasOnlinePeriod));
        Raise(nameof(ShowOrderedPeriod));
        Raise(nameof(ShowInvoiceTo));
        Raise(nameof(CanChangeInvoiceTo));
        Raise(nameof(IsOrderStep));
        Raise(nameof(ShowOrderDetails));
    }

    /// <summary>
    /// Clears the current notice, so that returning to a certificate the user
    /// had already handled does not greet them with that result again.
    /// </summary>
    public void ClearStatus() => SetStatus(StatusKind.None, "");

    /// <summary>Called when the UI language changes: refresh derived text.</summary>
    public void RetranslateTexts()
    {
        // An empty name tells bindings that every property changed, so all localised text is read
        // again.
        Raise(string.Empty);
    }

    private void Begin(string busyKey)
    {
        // Clears the last result, then shows the busy text, before any work starts.
        ClearStatus();
        BusyMessage = Localizer.L(busyKey);
        IsBusy = true;
    }

    private void SetStatus(StatusKind kind, string message, string? title = null, bool stage = false)
    {
        // The stage flag and the title are stored along with the message; ShowStatusBar reads the
        // flag and the kind, so it is announced once both are set.
        _statusIsStage = stage;
        StatusTitle = title;
        StatusMessage = message;
        StatusKind = kind;
        Raise(nameof(ShowStatusBar));
    }

    /// <summary>
    /// For example, two certificates give "A1B2|C3D4". The order counts, so a reordered list also
    /// reads as changed.
    /// </summary>
    private static string Fingerprint(IEnumerable<RenewableCertificate> certs)
        => string.Join("|", certs.Select(c => c.Thumbprint));

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name when none is passed.
    /// </summary>
    private void Raise([CallerMemberName] string? name = null)
    {
        // A question becoming open switches the page; its closing leaves the page as it is.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        // Any question of the renewal takes over the whole window, even one that
        // turns up while the holder is looking at something else.
        if ((name == nameof(IsChoosingPeriod) && IsChoosingPeriod) ||
            (name == nameof(IsAskingDataChange) && IsAskingDataChange) ||
            (name == nameof(IsBillingStep) && IsBillingStep))
            CurrentPage = AppPage.Renewal;
    }

    /// <summary>The programme's own steps, in the order they happen.</summary>
    private static readonly OnlinePhase[] SendPhases =
    [
        OnlinePhase.CheckingToken, OnlinePhase.Contacting, OnlinePhase.ChoosingPeriod, OnlinePhase.ConfirmingData,
        OnlinePhase.Signing, OnlinePhase.ConfirmingBilling, OnlinePhase.Sending
    ];

    /// <summary>Fetching, installing and acknowledging an issued certificate.</summary>
    private static readonly OnlinePhase[] InstallPhases =
    [
        OnlinePhase.Downloading, OnlinePhase.Installing, OnlinePhase.Acknowledging
    ];

    /// <summary>
    /// The steps of a rekey: authorizing it, generating the new key, and
    /// sending its request.
    /// </summary>
    private static readonly OnlinePhase[] RekeyPhases =
    [
        OnlinePhase.Authorizing, OnlinePhase.GeneratingKey, OnlinePhase.Sending
    ];

    /// <summary>One step: removing the certificate a rekey replaced.</summary>
    private static readonly OnlinePhase[] RemovalPhases =
    [
        OnlinePhase.RemovingOld
    ];

    /// <summary>One step: deleting the unused keys the holder confirmed.</summary>
    private static readonly OnlinePhase[] CleanupPhases =
    [
        OnlinePhase.RemovingUnused
    ];

    /// <summary>
    /// How long the server must be waited on before the holder is told it is
    /// taking a while -- see OnPhaseChanged and WatchServer.
    /// </summary>
    public static readonly TimeSpan SlowServerAfter = TimeSpan.FromSeconds(10);
}
