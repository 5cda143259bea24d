/*
 * Runs one online renewal of a token certificate against the certificate service. StartAsync checks
 * the token, asks for a challenge, asks the holder the period, the data question and the bill, signs
 * the challenge request on the token and uploads it; an order the server already holds is resumed
 * instead, with its bill asked after the upload. PollAsync reads the status again, InstallReadyAsync
 * downloads, installs and acknowledges the issued certificate, and RekeyAsync makes a new key on the
 * token when the server asks for one. The enrollment, its session and the last status live in
 * fields that Reset clears; placed orders are remembered per thumbprint, so that a restart resumes
 * them. Every step returns an OnlineRenewalResult, and server refusals become the holder's messages
 * in Failed. PIN-protected token work goes through PinGate, bracketed by the token-work events.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;
using DraleRio.Reinnoire.Core.UI;

namespace DraleRio.Reinnoire.Core.Online;

public sealed class OnlineRenewal(IRenewalApi api, IRenewalRequestBuilder builder, ICertificateInstaller installer,
                                  ITokenRekey rekey, IWorkRunner runner, IPinPrompt pinPrompt,
                                  IRenewalOrderMemory? orders = null, IRekeyKeyMemory? keys = null)
{
    private readonly PinGate _pin = new(pinPrompt, runner);
    private RenewableCertificate? _certificate;
    /// <summary>The picker of the running renewal; a poll shows the bill through it.</summary>
    private IRenewalOptionPicker? _picker;
    private string? _enrollment, _session;
    private RenewalStatus? _status;
    /// <summary>A rekey request the server did not confirm; sent again without asking the PIN.</summary>
    private RekeyRequest? _rekeyRequest;

    public event Action<OnlinePhase>? PhaseChanged;
    public event Action? TokenWorkStarted;
    public event Action? TokenWorkStopped;

    public bool HasSession => _session is not null;
    /// <summary>The holder still pays, has not paid, and the server lets the bill change.</summary>
    public bool CanChangeBilling =>
        HasSession && _status is { IsTerminal: false, HasPaymentStep: true, PaymentIn: false, BillingEditable: not false };
    public bool HasPendingRekey =>
        HasSession && _status is { Stage: RenewalStage.AwaitingRekey, Rekey: { Required: true, CsrAccepted: false } };
    public bool HasReadyCertificate => HasSession && _status?.Stage == RenewalStage.CertificateReady;
    /// <summary>The server already holds an order for the certificate, so signing resumes it.</summary>
    public bool Resuming { get; private set; }
    /// <summary>The request is wrapped in a signed CMS, so the token may ask for the PIN twice.</summary>
    public bool SigningTwice { get; private set; }

    public bool HasOpenOrder(string thumbprint) => orders?.HasOrder(thumbprint) == true
        || (HasSession && string.Equals(_certificate?.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase));

    /// <summary>Drops the session; the remembered orders stay.</summary>
    public void Reset()
    {
        (_certificate, _picker, _enrollment, _session, _status, _rekeyRequest) = (null, null, null, null, null, null);
        Resuming = SigningTwice = false;
    }

    public async Task<OnlineRenewalResult> StartAsync(RenewableCertificate certificate, DateTime now, IRenewalOptionPicker picker)
    {
        Reset();
        (_certificate, _picker) = (certificate, picker);
        var der = certificate.Certificate.RawData;
        try
        {
            Phase(OnlinePhase.CheckingToken);
            var needsPin = await runner.RunAsync(() => { builder.EnsureTokenKey(certificate); return builder.RequiresPin(certificate); });
            Phase(OnlinePhase.Contacting);
            var challenge = await api.RequestChallengeAsync(der);
            (Resuming, SigningTwice) = (challenge.ReportsExistingOrder, challenge.SignedCsrAccepted);
            string? productId = null;
            bool? dataChanged = null;
            var holderPays = true;
            if (Resuming)
            {
                orders?.Remember(certificate.Thumbprint);
                if (challenge.ExistingOrder is { } order) picker.ShowExistingOrder(order);
            }
            else
            {
                // An order remembered here that the server no longer holds is over.
                orders?.Forget(certificate.Thumbprint);
                if (challenge.CertificateExpired ?? certificate.NotAfter <= now)
                {
                    if (challenge.SameKeyRenewalUntil is { } until && until <= now)
                        return Say(StatusKind.Error, Localizer.L("online.expired"));
                    picker.ShowExpiredCertificate(new DateTimeOffset(certificate.NotAfter), challenge.SameKeyRenewalUntil);
                }
                // Without options the server renews on the certificate's own product.
                if (challenge.RenewalOptions.Count > 0)
                {
                    Phase(OnlinePhase.ChoosingPeriod);
                    if (await picker.ChooseAsync(challenge.RenewalOptions, false) is not { } option)
                        return Say(StatusKind.Info, Localizer.L("online.periodCancelled"));
                    (productId, holderPays) = (option.ProductId, option.HolderPays);
                }
                Phase(OnlinePhase.ConfirmingData);
                if ((dataChanged = await picker.AskDataChangedAsync(certificate.HolderName)) is null)
                    return Say(StatusKind.Info, Localizer.L("online.dataChangeCancelled"));
            }

            Phase(OnlinePhase.Signing);
            var request = Resuming
                ? PinRequest.ForResume(certificate.DisplayName, SigningTwice)
                : PinRequest.ForRequest(certificate.DisplayName, SigningTwice, online: true);
            var (signed, csr) = await _pin.RunAsync(needsPin, request,
                pin => builder.CreateChallengeRequest(certificate, challenge.SubjectDer, challenge.Challenge, pin, SigningTwice),
                Started, Stopped);
            if (!signed || csr is null) return Say(StatusKind.Info, Localizer.L("status.request.cancelled"));

            // A new order the holder pays for is billed before it is placed; a bill or code the
            // server refuses reopens the form with the reason.
            BillingData? billing = null;
            PromoCheck? promo = null;
            string? billingError = null, promoError = null;
            var asked = false;
            RenewalSession placed;
            while (true)
            {
                if (!Resuming && holderPays)
                {
                    Phase(OnlinePhase.ConfirmingBilling);
                    var preview = await api.PreviewBillingAsync(der, csr, productId);
                    if (preview.Payer is null or RenewalPayer.Holder)
                    {
                        asked = true;
                        var answer = await picker.ReviewBillingAsync(new BillingPrompt(preview.Billing, billing, billingError,
                            !preview.Complete, BeforeOrder: true, code => CheckPromoAsync(der, csr, productId, code), promo, promoError));
                        if (answer is null) return Say(StatusKind.Info, Localizer.L("online.billingCancelled"));
                        (billing, promo) = (answer.Changed, answer.Promo is { Accepted: true } ? answer.Promo : null);
                    }
                }
                Phase(OnlinePhase.Sending);
                try
                {
                    placed = await api.UploadRequestAsync(der, csr, productId, dataChanged, billing, promo?.Code);
                    break;
                }
                catch (RenewalApiException ex) when (asked && ex.Reason is "promo_unavailable" or "promo_not_applicable")
                {
                    (promo, billingError) = (null, null);
                    promoError = Localizer.L(ex.Reason == "promo_unavailable" ? "promo.refused.unavailable" : "promo.refused.notApplicable");
                }
                catch (RenewalApiException ex) when (asked && ex.Reason == "billing_invalid")
                {
                    (billingError, promoError) = (Localizer.L("billing.error.invalid"), null);
                }
            }

            (_enrollment, _session, _status) = (placed.Renewal.EnrollmentId, placed.Session, placed.Renewal);
            orders?.Remember(certificate.Thumbprint);
            if (asked) orders?.ConfirmBilling(certificate.Thumbprint);
            if (CanChangeBilling && !asked && orders?.BillingConfirmed(certificate.Thumbprint) != true)
                return await ReviewOrderBillingAsync(picker, afterUpload: true) ?? ForStatus(_status);
            await ShowBillingAsync(picker);
            return ForStatus(_status);
        }
        catch (Exception ex)
        {
            return Failed(ex, "online.failed");
        }
    }

    public async Task<OnlineRenewalResult?> PollAsync()
    {
        if (!HasSession) return null;
        try
        {
            var status = await api.GetStatusAsync(_enrollment!, _session!);
            // An unchanged status has nothing new to show.
            if (status == _status) return null;
            _status = status;
            if (_picker is { } picker) await ShowBillingAsync(picker);
            return ForStatus(status);
        }
        catch (Exception ex)
        {
            return Failed(ex, "online.failed");
        }
    }

    /// <summary>The identification and payment links; none without a session or when they cannot be read.</summary>
    public async Task<RenewalActions> GetActionsAsync()
    {
        if (!HasSession) return RenewalActions.None;
        try
        {
            return await api.GetActionsAsync(_enrollment!, _session!);
        }
        catch (Exception ex)
        {
            AppLog.Error("Reading the renewal's links failed", ex);
            return RenewalActions.None;
        }
    }

    /// <summary>Null when nothing changed.</summary>
    public async Task<OnlineRenewalResult?> ChangeBillingAsync(IRenewalOptionPicker picker)
    {
        if (!CanChangeBilling) return null;
        try
        {
            return await ReviewOrderBillingAsync(picker, afterUpload: false);
        }
        catch (Exception ex)
        {
            return Failed(ex, "online.failed");
        }
    }

    public async Task<OnlineRenewalResult?> InstallReadyAsync()
    {
        if (!HasReadyCertificate || _certificate is not { } certificate) return null;
        try
        {
            Phase(OnlinePhase.Downloading);
            var issued = await api.DownloadCertificateAsync(_enrollment!, _session!);
            // A certificate on another key than the current one is a rekey's: it goes on the token
            // beside its new key, and the current one becomes its predecessor.
            using var fresh = X509CertificateLoader.LoadCertificate(issued);
            var rekeyed = !fresh.PublicKey.EncodedKeyValue.RawData.AsSpan()
                .SequenceEqual(certificate.Certificate.PublicKey.EncodedKeyValue.RawData);
            var needsPin = rekeyed || await runner.RunAsync(() => builder.RequiresPin(certificate));
            Phase(OnlinePhase.Installing);
            var (finished, _) = await _pin.RunAsync(needsPin, PinRequest.ForInstall(certificate.DisplayName), pin =>
            {
                if (rekeyed) rekey.InstallCertificate(certificate.Certificate.RawData, issued, pin!);
                else installer.Install(issued, certificate, pin);
                return true;
            }, Started, Stopped);
            if (!finished) return Say(StatusKind.Info, Localizer.L("online.installCancelled"));
            Phase(OnlinePhase.Acknowledging);
            _status = await api.AcknowledgeInstallationAsync(_enrollment!, _session!, _status!.Version);
            orders?.Forget(certificate.Thumbprint);
            keys?.ForgetAll(certificate.Thumbprint);
            return ForStatus(_status) with { Replaced = rekeyed ? new ReplacedCertificate(certificate, issued) : null };
        }
        catch (Exception ex)
        {
            return Failed(ex, "status.install.failed");
        }
    }

    public async Task<OnlineRenewalResult?> RekeyAsync()
    {
        if (!HasPendingRekey || _certificate is not { } certificate) return null;
        try
        {
            var request = _rekeyRequest;
            if (request is null)
            {
                Phase(OnlinePhase.Authorizing);
                var authorization = await api.AuthorizeRekeyAsync(_enrollment!, _session!);
                if (RekeyKeySpec.Choose(authorization) is not { } spec)
                    return Say(StatusKind.Error, Localizer.L("rekey.failed.noRsa"));
                var label = authorization.KeyLabel!;
                // Keys an earlier try left under this label may be reused rather than made again.
                var plan = new RekeyKeyPlan(true, keys?.KeysFor(certificate.Thumbprint, label) ?? [],
                    id => keys?.Remember(certificate.Thumbprint, label, id));
                Phase(OnlinePhase.GeneratingKey);
                var (finished, made) = await _pin.RunAsync(true, PinRequest.ForRekey(certificate.DisplayName),
                    pin => rekey.CreateRequest(certificate.Certificate.RawData, Guid.Parse(_enrollment!), authorization, spec, plan, pin!),
                    Started, Stopped);
                if (!finished || made is null)
                    return Say(StatusKind.Info, Localizer.L("rekey.cancelled")) with { RekeyCancelled = true };
                request = made;
                keys?.Replace(certificate.Thumbprint, label, [.. request.Unresolved, request.KeyId]);
            }
            Phase(OnlinePhase.Sending);
            _rekeyRequest = request;
            _status = await api.UploadRekeyRequestAsync(_enrollment!, _session!, request.Csr, request.ReadBack,
                await ApplicationAsync(), request.ContinuityProof);
            _rekeyRequest = null;
            return ForStatus(_status);
        }
        catch (Exception ex)
        {
            // Only a request the server never answered is kept for sending again.
            if (_rekeyRequest is not null && NoAnswer.Is(ex))
                return Say(StatusKind.Error, Localizer.L("rekey.resend"));
            _rekeyRequest = null;
            return ex switch
            {
                TokenFullException => Say(StatusKind.Error, ex.Message) with { TokenFull = true },
                TokenPinException or OldKeyMissingException or OldKeyContextLoginException or RekeyPlacementException
                    or UnsoundKeyException => Say(StatusKind.Error, ex.Message),
                _ => Failed(ex, "rekey.failed.generic"),
            };
        }
    }

    /// <summary>Deletes the certificate a rekey replaced; Replaced stays set while it is still there.</summary>
    public async Task<OnlineRenewalResult> RemoveOldCertificateAsync(ReplacedCertificate old)
    {
        Phase(OnlinePhase.RemovingOld);
        try
        {
            var (finished, removal) = await _pin.RunAsync(true, PinRequest.ForRemoveOld(old.Predecessor.DisplayName),
                pin => rekey.RemoveOldCertificate(old.Predecessor.Certificate.RawData, old.SuccessorDer, pin!), Started, Stopped);
            if (!finished || removal is null)
                return Say(StatusKind.Info, Localizer.L("rekey.oldCertificate.cancelled")) with { Replaced = old };
            var text = removal.Key == OldKeyOutcome.Removed
                ? Localizer.L(removal.CertificateRemoved ? "rekey.oldCertificate.removedWithKey" : "rekey.oldCertificate.goneKeyRemoved")
                : Localizer.L(removal.CertificateRemoved ? "rekey.oldCertificate.removed" : "rekey.oldCertificate.gone")
                  + removal.Key switch
                  {
                      OldKeyOutcome.StillUsed => " " + Localizer.L("rekey.oldKey.stillUsed"),
                      OldKeyOutcome.Kept => " " + Localizer.L("rekey.oldKey.kept"),
                      _ => "",
                  };
            return Say(StatusKind.Success, text) with { RetiredPredecessor = old.Predecessor };
        }
        catch (Exception ex)
        {
            AppLog.Error("Removing the old certificate failed", ex);
            return Say(StatusKind.Error, Localizer.L("rekey.oldCertificate.failed", ex.Message)) with { Replaced = old };
        }
    }

    /// <summary>Null when the token could not be scanned.</summary>
    public async Task<UnusedKeyScan?> FindUnusedKeysAsync(RenewableCertificate certificate)
    {
        try
        {
            return await runner.RunAsync(() => rekey.FindUnusedKeys(certificate.Certificate.RawData));
        }
        catch (Exception ex)
        {
            AppLog.Error("Scanning the token for unused keys failed", ex);
            return null;
        }
    }

    /// <summary>TokenFull stays set while nothing was freed, so the offer remains.</summary>
    public async Task<OnlineRenewalResult> RemoveUnusedKeysAsync(RenewableCertificate certificate, UnusedKeyScan scan)
    {
        Phase(OnlinePhase.RemovingUnused);
        try
        {
            var (finished, removal) = await _pin.RunAsync(true, PinRequest.ForUnusedKeys(scan.Keys.Count),
                pin => rekey.RemoveUnusedKeys(certificate.Certificate.RawData, scan.Keys, pin!), Started, Stopped);
            if (!finished || removal is null)
                return Say(StatusKind.Info, Localizer.L("cleanup.cancelled")) with { TokenFull = true };
            if (removal.Removed == 0)
                return Say(StatusKind.Error, Localizer.L("cleanup.noneRemoved"));
            return removal.Kept == 0
                ? Say(StatusKind.Success, Localizer.L("cleanup.done", removal.Removed))
                : Say(StatusKind.Info, Localizer.L("cleanup.partial", removal.Removed, removal.Removed + removal.Kept));
        }
        catch (Exception ex)
        {
            AppLog.Error("Removing the unused keys failed", ex);
            return Say(StatusKind.Error, Localizer.L("cleanup.failed")) with { TokenFull = true };
        }
    }

    /// <summary>
    /// Asks who is invoiced for the placed order and saves a change. Null when the bill stays as it
    /// was; after the upload a cancelled question says that the order is kept.
    /// </summary>
    private async Task<OnlineRenewalResult?> ReviewOrderBillingAsync(IRenewalOptionPicker picker, bool afterUpload)
    {
        Phase(OnlinePhase.ConfirmingBilling);
        var current = await api.GetBillingAsync(_enrollment!, _session!);
        if (!current.Editable)
        {
            picker.ShowBilling(current.Data, true, _status!.PaymentIn);
            return null;
        }
        BillingData? draft = null;
        string? error = null;
        while (true)
        {
            var answer = await picker.ReviewBillingAsync(new BillingPrompt(current.Data, draft, error,
                BillingRules.Validate(current.Data).Any()));
            if (answer?.Changed is not { } changed)
            {
                picker.ShowBilling(current.Data, false, false);
                if (answer is not null) orders?.ConfirmBilling(_certificate!.Thumbprint);
                return answer is null && afterUpload ? Say(StatusKind.Info, Localizer.L("online.billingCancelled.order")) : null;
            }
            Phase(OnlinePhase.Sending);
            try
            {
                _status = await api.UpdateBillingAsync(_enrollment!, _session!, _status!.Version, changed);
                orders?.ConfirmBilling(_certificate!.Thumbprint);
                picker.ShowBilling(changed, false, false);
                return ForStatus(_status);
            }
            catch (RenewalApiException ex) when (ex.Status is HttpStatusCode.BadRequest or HttpStatusCode.UnprocessableEntity)
            {
                (draft, error) = (changed, Localizer.L("billing.error.invalid"));
            }
            catch (Exception ex) when (NoAnswer.Is(ex))
            {
                (draft, error) = (changed, Localizer.L("billing.error.saveFailed"));
            }
            Phase(OnlinePhase.ConfirmingBilling);
        }
    }

    /// <summary>Shows what the order is invoiced to, locked once it can no longer change.</summary>
    private async Task ShowBillingAsync(IRenewalOptionPicker picker)
    {
        if (_status is not { HasPaymentStep: true } status) return;
        var billing = await api.GetBillingAsync(_enrollment!, _session!);
        picker.ShowBilling(billing.Data, !billing.Editable, status.PaymentIn);
    }

    /// <summary>The server's price for a code, or its reason for refusing it in the holder's words.</summary>
    private async Task<PromoCheck> CheckPromoAsync(byte[] der, byte[] csr, string? productId, string code)
    {
        try
        {
            var quote = await api.QuotePromoAsync(der, csr, productId!, code);
            return new PromoCheck(code, quote, quote.Valid ? null : Localizer.L(quote.Reason switch
            {
                "INACTIVE" or "EXPIRED" => "promo.reason.inactive",
                "EXHAUSTED" => "promo.reason.exhausted",
                "NOT_COVERED" => "promo.reason.notCovered",
                "NOT_HOLDER_PAID" => "promo.reason.notHolderPaid",
                "ORDER_EXISTS" => "promo.reason.orderExists",
                _ => "promo.reason.unknown",
            }));
        }
        catch (Exception ex)
        {
            AppLog.Error("Checking the promo code failed", ex);
            return new PromoCheck(code, null, Localizer.L(ex switch
            {
                RenewalApiException { Reason: "challenge_expired" } => "promo.error.expired",
                RenewalApiException { Status: HttpStatusCode.NotFound or HttpStatusCode.ServiceUnavailable } => "promo.error.unavailable",
                _ => "promo.error.failed",
            }));
        }
    }

    /// <summary>This build and the PKCS#11 module that made the key; the module is null when it cannot be described.</summary>
    private async Task<ApplicationInfo> ApplicationAsync()
    {
        Pkcs11ModuleInfo? module = null;
        try { module = await runner.RunAsync(rekey.DescribeModule); }
        catch (Exception ex) { AppLog.Error("Describing the PKCS#11 module failed", ex); }
        return new ApplicationInfo("Reinnoire", typeof(OnlineRenewal).Assembly.GetName().Version?.ToString(3) ?? "", module);
    }

    /// <summary>The stage's own message and title.</summary>
    private OnlineRenewalResult ForStatus(RenewalStatus status)
    {
        var key = "online.stage." + StageKey(status);
        var kind = status.Stage switch
        {
            RenewalStage.Installed or RenewalStage.Completed => StatusKind.Success,
            RenewalStage.Closed or RenewalStage.Abandoned or RenewalStage.Cancelled or RenewalStage.Failed => StatusKind.Error,
            _ => StatusKind.Info,
        };
        return new(kind, Localizer.L(key), status, KeepPolling(status), Localizer.L(key + ".title"), IsStage: true);
    }

    private static string StageKey(RenewalStatus s) => s.Stage switch
    {
        RenewalStage.AwaitingIdentification => s.HasPaymentStep && !s.PaymentIn ? "awaitingIdentification" : "awaitingIdentification.only",
        RenewalStage.AwaitingReview or RenewalStage.AwaitingApproval =>
            s.HasPaymentStep && !s.PaymentIn ? "awaitingReview.payment" : "awaitingReview",
        RenewalStage.AwaitingPayment or RenewalStage.SubmittedAwaitingPayment => s.PaymentBeingConfirmed
            ? "awaitingPayment.received"
            : s.Payer switch
            {
                RenewalPayer.Organization => "awaitingPayment.organization",
                RenewalPayer.Sicap => "awaitingPayment.sicap",
                _ => "awaitingPayment",
            },
        // A rekey this build cannot make goes to the desk or to support.
        RenewalStage.AwaitingRekey => s.Rekey switch
        {
            { CsrAccepted: true } => "awaitingRekey.received",
            { Required: true } => "awaitingRekey",
            _ => s.DeskRequired ? "awaitingRekey.desk" : "awaitingRekey.support",
        },
        RenewalStage.CertificateReady => "certificateReady",
        RenewalStage.Installed or RenewalStage.Completed => "installed",
        RenewalStage.OperatorRequired => s.DeskRequired ? "operatorRequired.desk" : "operatorRequired",
        RenewalStage.Closed or RenewalStage.Abandoned or RenewalStage.Cancelled or RenewalStage.Failed => "closed",
        _ => "processing",
    };

    /// <summary>Polling goes on while the server has work left that the holder does not do here.</summary>
    private bool KeepPolling(RenewalStatus? status) =>
        HasSession && status is { IsTerminal: false } && !HasPendingRekey && status.Stage is not
            (RenewalStage.CertificateReady or RenewalStage.Installed or RenewalStage.Closed or RenewalStage.OperatorRequired);

    private OnlineRenewalResult Say(StatusKind kind, string message) => new(kind, message, _status!, KeepPolling(_status));

    /// <summary>
    /// A refusal the server explains gets its own message; one it does not gets the server's text,
    /// and anything else the step's own failure text.
    /// </summary>
    private OnlineRenewalResult Failed(Exception ex, string fallbackKey)
    {
        AppLog.Error("Online renewal step failed", ex);
        if (ex is not RenewalApiException failure)
            return Say(StatusKind.Error, NoAnswer.Is(ex) ? Localizer.L(NoAnswer.MessageKey(ex)) : Localizer.L(fallbackKey, ex.Message));
        if (failure.Reason == "session_invalid" || (failure.Status == HttpStatusCode.Unauthorized && failure.Step != RenewalApiStep.AppToken))
        {
            // Only the session ends; the order stays remembered and is resumed with the PIN.
            _session = null;
            return Say(StatusKind.Error, Localizer.L("online.sessionExpired"));
        }
        var key = failure.Reason switch
        {
            "update_required" => failure.Step == RenewalApiStep.RekeyUpload ? "rekey.failed.updateRequired" : "online.updateRequired",
            "expired" => "online.expired",
            "not_renewable" => "online.notRenewable",
            "proof_failed" => "online.proofFailed",
            "challenge_expired" => "online.resend",
            "product_unavailable" => "online.productUnavailable",
            "period_unavailable" => "online.periodUnavailable",
            "old_key_signature_invalid" => "rekey.failed.oldKeySignatureInvalid",
            "certificate_not_valid" => "rekey.failed.certificateNotValid",
            "key_provenance" => "rekey.failed.provenance",
            "fresh_key_twice" => "rekey.failed.freshKeyTwice",
            _ => (failure.Step, failure.Status) switch
            {
                (RenewalApiStep.AppToken, HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized)
                    when failure.Code == "invalid_client" => "online.updateRequired",
                (RenewalApiStep.Challenge, HttpStatusCode.NotFound) => "online.notRenewable",
                (_, HttpStatusCode.UpgradeRequired) => "online.updateRequired",
                (_, HttpStatusCode.TooManyRequests) => "online.rateLimited",
                (_, HttpStatusCode.ServiceUnavailable) => "online.unavailable",
                _ => null,
            },
        };
        return Say(StatusKind.Error, key is not null ? Localizer.L(key)
            : failure.Step == RenewalApiStep.AppToken ? Localizer.L("online.appRefused", failure.Code ?? $"HTTP {(int)failure.Status}")
            : !string.IsNullOrEmpty(failure.ServerMessage) ? Localizer.L("online.notPossible", failure.ServerMessage)
            : Localizer.L(fallbackKey, ex.Message));
    }

    private void Phase(OnlinePhase phase) => PhaseChanged?.Invoke(phase);
    private void Started() => TokenWorkStarted?.Invoke();
    private void Stopped() => TokenWorkStopped?.Invoke();
}
