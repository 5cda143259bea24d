/*
 * Runs one online password-recovery case for a signing token as a small state machine. StartAsync
 * inspects the token and opens the case, SendCodeAsync and VerifyCodeAsync prove the channels one
 * by one starting with SMS, and ResetPasswordAsync inspects the token again, rotates the admin PIN
 * once, sets the login PIN and reports completion. The case id, session, policy, admin PIN and
 * rotated serial live in fields that Forget clears, zeroing the admin PIN bytes. Each public step
 * returns a RecoveryProgress built by At, Stay, AtDesk or Stop. Server refusals go through
 * FailedAsync, which may read the case again and follow it.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace DraleRio.Reinnoire.Core.Online;

// Password recovery for a token whose holder no longer knows its password. A case is
// opened on the certificate, and the holder proves each contact channel with a one-time
// code. The admin password on the token is then rotated, and the new login password is
// set with it.
//
//   StartAsync         - reads the token and opens the case; the server answers with the
//                        contacts on file.
//   SendCodeAsync      - asks for one code on the current channel.
//   VerifyCodeAsync    - checks what was typed. When every channel is proven the case
//                        moves on to the new password.
//   ResetPasswordAsync - does the admin work on the token and reports the completion.
public sealed partial class TokenRecovery
{
    /// <summary>
    /// Admin login used by RotateOnTokenAsync when the lease carries no current admin PIN: 48 ASCII
    /// '0' bytes in one static array, which Forget does not zero.
    /// </summary>
    private static readonly byte[] FactoryAdminPin = Encoding.ASCII.GetBytes(new string('0', 48));
    /// <summary>
    /// With 3 attempts and this backoff, CompleteAsync waits at most twice, about 6 seconds in all,
    /// before it gives up on the report.
    /// </summary>
    private static readonly TimeSpan ReportBackoff = TimeSpan.FromSeconds(3);
    private const int ReportAttempts = 3;

    private IRecoveryApi api;
    private ITokenAdmin token;
    private IWorkRunner runner;
    /// <summary>
    /// Awaited between completion reports; it defaults to Task.Delay and can be swapped so the
    /// retries run without real waiting.
    /// </summary>
    private readonly Func<TimeSpan, Task> _delay;

    // The open case and what the server said about it.
    private byte[]? _certificate;
    /// <summary>
    /// Id and session come from StartRecoveryAsync and go with every later call; a non-null session
    /// is what HasOpenCase tests.
    /// </summary>
    private string? _id;
    private string? _session;
    /// <summary>
    /// Password rules from the server, or null when not learned; passed to RecoveryPinRule.Combine.
    /// </summary>
    private RecoveryPinPolicy? _policy;
    /// <summary>
    /// The last stage handed out; Stay reuses it so a message does not move the screen.
    /// </summary>
    private RecoveryStage _stage;
    /// <summary>
    /// Admin PIN left on the token for this case; non-null means the rotation is done, so
    /// ResetPasswordAsync skips it and Follow accepts AdminPinLeased.
    /// </summary>
    private byte[]? _soPin;
    /// <summary>
    /// Serial of the token that was rotated; ResetPasswordAsync refuses any other token after that.
    /// </summary>
    private string? _rotatedSerial;

    public TokenRecovery(IRecoveryApi api, ITokenAdmin token, IWorkRunner runner, Func<TimeSpan, Task>? delay = null)
    {
        this.api = api;
        this.token = token;
        this.runner = runner;
        // The default is a real wait of the given length.
        this._delay = delay ?? Task.Delay;
        // Empty lists, so readers never see null before a case is opened.
        Contacts = [];
        VerifiedChannels = [];
    }

    // ---------------------------------------------------------------- the counter side
    // What StartAsync said: every contact on file. A later read of the case keeps it
    // unless the server sends contacts again.
    public IReadOnlyList<RecoveryContact> Contacts { get; private set; }

    // The channel the code goes to.
    public string? CurrentChannel { get; private set; }

    // The whole contact the code went to. Set only after the send succeeded, so the
    // receiving screen never addresses a code that was not sent.
    public RecoveryContact? CodeSentTo { get; private set; }

    // Channels proven on this case; a case read again from the server takes them from
    // its answer.
    public IReadOnlyList<string> VerifiedChannels { get; private set; }

    // Whether a case is open at all.
    public bool HasOpenCase => _session != null;

    // Reads the token, then opens the case.
    //
    // Inspection decides whether any of this is offered: a token that cannot be read, or
    // one whose admin login is at risk, is sent to the desk.
    public async Task<RecoveryProgress> StartAsync(byte[] certificateDer)
    {
        // Clears any earlier case first, so verified channels or an admin PIN never carry over
        // into a new one.
        Forget();
        // Passing the certificate also records it, so later inspections with null read the same
        // token.
        var (info, problem) = await InspectAsync(certificateDer);
        if (problem != null) return Stop(problem);
        // No problem but no info: the read worked, yet no token was found for the certificate.
        if (info is null) return Stop("recovery.noToken");
        if (info.SoRisk is SoRetryRisk.Final or SoRetryRisk.Locked)
        {
            // Another admin login could cost the token its last attempts: the desk handles
            // it, before anything leaves the machine.
            AppLog.Info($"Recovery not offered: SO retry risk {info.SoRisk}");
            // No case exists yet, so nothing is reported to the server; only the stage changes.
            return AtDesk();
        }

        try
        {
            var opened = await api.StartRecoveryAsync(certificateDer);
            (_id, _session, Contacts) = (opened.Id, opened.Session, opened.Contacts);
            AppLog.Info($"Recovery case {_id} opened: {Contacts.Count} contact(s)");
        }
        catch (Exception ex)
        {
            // The session is still null here, so the open-case branches of FailedAsync do not
            // apply; a 404 on RecoveryStart sends the holder to the desk.
            return await FailedAsync(ex);
        }

        // Every channel of the order needs a contact on file, or the case cannot run: it
        // is ended at once.
        if (!RecoveryChannel.Order.All(c => Contacts.Any(k => k.Channel == c)))
        {
            AppLog.Info("Recovery needs a mobile number and an e-mail address on file");
            return await EndAtDeskUnavailableAsync("CONTACTS_INCOMPLETE");
        }

        // The first channel is named here rather than taken from NextChannel.
        return await BeginChannelAsync(RecoveryChannel.Sms);
    }

    // Moves to a channel and asks for its code.
    private Task<RecoveryProgress> BeginChannelAsync(string channel)
    {
        CurrentChannel = channel;
        // Cleared before the send, so a failed send never leaves an old contact showing.
        CodeSentTo = null;
        // Stage is set before sending, so a Stay from a failed send keeps the code screen.
        At(RecoveryStage.EnteringCode);
        return SendCodeAsync();
    }

    // Reads the password policy for the new password. Best-effort only: a failure leaves
    // the policy unknown.
    private async Task LearnPolicyAsync()
    {
        try
        {
            // Only the policy is taken from the whole case view; on failure _policy keeps whatever
            // value it already had.
            _policy = (await api.GetRecoveryAsync(_id!, _session!)).Policy;
        }
        catch (Exception ex)
        {
            AppLog.Error("Reading the recovery password policy failed", ex);
        }
    }

    // ---------------------------------------------------------------- the proofs
    // The first channel of the order that the case has not proven yet.
    private string? NextChannel() =>
        RecoveryChannel.Order.FirstOrDefault(c => !VerifiedChannels.Contains(c));

    // A channel cannot be used: the case is ended with the given reason and the holder is
    // sent to the desk.
    private async Task<RecoveryProgress> EndAtDeskUnavailableAsync(string reason)
    {
        await EndCaseAsync(reason);
        // Desk is set here because EndCaseAsync only forgets the case; the message differs from
        // the one AtDesk gives.
        _stage = RecoveryStage.Desk;
        return new RecoveryProgress(RecoveryStage.Desk, Localizer.L("recovery.channelUnavailable"));
    }

    // ---------------------------------------------------------------- one ladder step
    // Asks for the one-time code on the current channel.
    public async Task<RecoveryProgress> SendCodeAsync()
    {
        // After Forget both the session and the channel are null, so a stale screen lands here.
        if (!HasOpenCase || CurrentChannel is not { } channel) return Stop("online.sessionExpired");

        try
        {
            await api.SendRecoveryCodeAsync(_id!, _session!, channel);
            // Set only after the await returned; a channel without a contact on file leaves it
            // null.
            CodeSentTo = Contacts.FirstOrDefault(c => c.Channel == channel);
            AppLog.Info($"Recovery code sent by {channel}");
            return At(RecoveryStage.EnteringCode);
        }
        catch (Exception ex)
        {
            return await FailedAsync(ex);
        }
    }

    // Checks the typed code. A wrong code keeps the same prompt, and the holder just types
    // it again.
    public async Task<RecoveryProgress> VerifyCodeAsync(string code)
    {
        if (!HasOpenCase || CurrentChannel is not { } channel) return Stop("online.sessionExpired");

        try
        {
            // A wrong code must not count as a failure, so that reason is caught on its own below.
            await api.VerifyRecoveryCodeAsync(_id!, _session!, channel, code);
            AppLog.Info($"Recovery code verified by {channel}");
        }
        catch (RenewalApiException ex) when (ex.Reason == "code_incorrect")
        {
            // Not a failure - the same prompt again.
            AppLog.Info($"Recovery code refused by {channel}");
            // Stage and channel stay as they were and no new code is requested; the holder types
            // again.
            return Stay(Localizer.L("recovery.code.wrong"));
        }
        catch (Exception ex)
        {
            return await FailedAsync(ex);
        }

        // Next channel, or the password once every channel is proven.
        VerifiedChannels = [.. VerifiedChannels, channel];
        // The new channel is appended in a fresh list; once the order has no unproven channel
        // left, the policy is read and the password screen follows.
        if (NextChannel() is not { } next)
        {
            await LearnPolicyAsync();
            return At(RecoveryStage.ChoosingPin);
        }

        var progress = await BeginChannelAsync(next);
        // A failed or refused send keeps its own message; a plain successful send gets the
        // recovery.code.first message.
        return progress.Message != null ? progress : progress with { Message = Localizer.L("recovery.code.first") };
    }

    // ---------------------------------------------------------------- the new password
    // Rotates the admin password once, sets the new login password with it and reports the
    // completion. The token is read again first: it must be the one rotated, and the new
    // password must pass the rules.
    public async Task<RecoveryProgress> ResetPasswordAsync(byte[] newPin)
    {
        if (!HasOpenCase) return Stop("online.sessionExpired");

        // Null inspects the certificate recorded by StartAsync.
        var (info, problem) = await InspectAsync(null);
        // The problem is a localizer key, so it is translated here, unlike Stop, which translates
        // its own key.
        if (problem != null) return Stay(Localizer.L(problem));
        // Before rotation _rotatedSerial is null and any readable token passes. After it, " ab12 "
        // and "AB12" match, but another serial is refused.
        if (info is null || (_rotatedSerial is { } rotated && !SameSerial(rotated, info.Serial)))
            return Stay(Localizer.L("recovery.noToken"));
        // Checked before any admin login, so a refused password costs the token no attempts.
        if (RecoveryPinRule.Combine(_policy, info).Refusal(newPin) is { } refusal) return Stay(refusal);

        // The admin rotation happens on the first try only - a later try on the same case
        // reuses the admin password that the rotation left.
        if (_soPin == null)
        {
            // Risk is checked again because the token may have changed since StartAsync.
            if (info.SoRisk is SoRetryRisk.Final or SoRetryRisk.Locked)
            {
                AppLog.Info($"Recovery stopped before the lease: SO retry risk {info.SoRisk}");
                return await EndAtDeskAsync("SO_RETRY_LIMIT");
            }

            // A non-null progress ends this call; null lets the PIN setting below go ahead.
            var unrecoverable = await RotateAsync(info);
            if (unrecoverable != null) return unrecoverable;
        }

        // Sets the login password with the admin password that the rotation left.
        var outcome = await OnTokenAsync(() => token.InitUserPin(_rotatedSerial, _soPin!, newPin));
        AppLog.Info($"Setting the new token password: {outcome}");
        switch (outcome)
        {
            case TokenAdminResult.Done:
                // The login PIN is already set, so the completion report cannot undo it.
                return await CompleteAsync();
            case TokenAdminResult.PinRejected:
                // The token refused the new password: the holder chooses again.
                return Stay(Localizer.L("recovery.pin.rejected"));
            case TokenAdminResult.TechnicalFailure:
                // A reader hiccup, not the rule - the same password can be offered again.
                return Stay(Localizer.L("recovery.reset.retry"));
            default:
                // Anything else ends the case at the desk.
                return await EndAtDeskAsync(Outcome(outcome));
        }
    }

    // The holder walked away: an open case is reported as ended by the holder.
    public async Task AbandonAsync()
    {
        // EndCaseAsync forgets the case; the stage becomes Idle whether a case was open or not.
        if (HasOpenCase) await EndCaseAsync("HOLDER_CANCELLED");
        _stage = RecoveryStage.Idle;
    }

    // Changes the admin password on the token to the lease's pending one, logging in with
    // the current one or the factory's. Answers the outcome to report and what the login
    // used.
    private async Task<(string Outcome, string AuthenticatedWith)> RotateOnTokenAsync(RecoveryLease lease, string serial)
    {
        // A lease with no current admin PIN means the factory login, and the reported method says
        // so.
        var loginWith = lease.CurrentAdminPin ?? FactoryAdminPin;
        var authenticatedWith = lease.CurrentAdminPin == null ? "FACTORY" : "CURRENT";
        // Exceptions from the token become TechnicalFailure with LoggedIn false instead of
        // escaping the runner.
        var change = await runner.RunAsync(() =>
        {
            try
            {
                return token.ChangeSoPin(serial, loginWith, lease.PendingAdminPin);
            }
            catch (Exception ex)
            {
                AppLog.Error("Changing the admin password failed", ex);
                return new SoPinChange(TokenAdminResult.TechnicalFailure, false);
            }
        });
        if (change.Result == TokenAdminResult.Done) return ("SUCCEEDED", authenticatedWith);
        // Only PinIncorrect with a reused pending PIN goes on. Any other result is final, and the
        // method is "NONE" when the login did not succeed: PinLocked without login gives
        // ("PIN_LOCKED", "NONE").
        if (change.Result != TokenAdminResult.PinIncorrect || !lease.PendingReused)
            return (Outcome(change.Result), change.LoggedIn ? authenticatedWith : "NONE");

        // The pending password may already be on the token: it is tried, unless another
        // admin login could cost the token its last attempts.
        var (info, _) = await InspectAsync(null);
        // An unreadable token is treated like a risky one: no extra admin login is spent.
        if (info is null || info.SoRisk is SoRetryRisk.Final or SoRetryRisk.Locked)
        {
            AppLog.Info("No try with the candidate: SO retry risk " + (info?.SoRisk.ToString() ?? "unknown"));
            return ("PIN_INCORRECT", "NONE");
        }

        var confirmed = await OnTokenAsync(() => token.ConfirmSoPin(serial, lease.PendingAdminPin));
        // Success here means the pending PIN was already on the token, reported as PENDING.
        return confirmed == TokenAdminResult.Done ? ("SUCCEEDED", "PENDING") : (Outcome(confirmed), "NONE");
    }

    // Reports the finished case. A report that did not get through is sent again a few
    // times; the token password is set either way.
    private async Task<RecoveryProgress> CompleteAsync()
    {
        // The loop has no exit condition; only the break in each branch ends it.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                await api.CompleteRecoveryAsync(_id!, _session!, "USER_PIN_RESET", null);
                AppLog.Info("Recovery completed");
                break;
            }
            catch (Exception ex) when (IsWorthResending(ex) && attempt < ReportAttempts)
            {
                // The filter fails on attempt 3, so a third resendable failure falls to the catch
                // below, after two waits.
                AppLog.Error($"Reporting the completion failed, attempt {attempt}", ex);
                await _delay(ReportBackoff);
            }
            catch (Exception ex)
            {
                AppLog.Error("Reporting the completion failed; the token password is set", ex);
                break;
            }
        }

        // Runs after success or final failure alike, so the holder always reaches Finished here.
        Forget();
        return At(RecoveryStage.Finished);
    }

    /// <summary>
    /// Network errors, timeouts or cancellations, and 503 answers count as resendable; any other
    /// failure ends the reporting at once.
    /// </summary>
    private static bool IsWorthResending(Exception ex) =>
        ex is HttpRequestException or TaskCanceledException
            || ex is RenewalApiException { Status: HttpStatusCode.ServiceUnavailable };

    /// <summary>
    /// Callers handle Done first, since it would map to TECHNICAL_FAILURE here.
    /// </summary>
    private static string Outcome(TokenAdminResult result) => result switch
    {
        TokenAdminResult.PinIncorrect => "PIN_INCORRECT",
        TokenAdminResult.PinLocked => "PIN_LOCKED",
        TokenAdminResult.PinRejected => "PIN_REJECTED",
        _ => "TECHNICAL_FAILURE",
    };

    private static bool SameSerial(string a, string b) =>
        string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    // Reads the token for the certificate given, or for the one given last.
    private async Task<(TokenAdminInfo? Info, string? Problem)> InspectAsync(byte[]? certificateDer)
    {
        if (certificateDer != null) _certificate = certificateDer;
        // Copied to a local before the runner call, so the lambda reads one value.
        var der = _certificate;
        try
        {
            var info = await runner.RunAsync(() => token.Inspect(der));
            return (info, null);
        }
        catch (Exception ex)
        {
            AppLog.Error("Reading the token failed", ex);
            // Returns a localizer key, not text; callers choose Stop or Stay.
            return (null, "recovery.tokenUnreadable");
        }
    }

    /// <summary>
    /// Wraps token work so a throw becomes TechnicalFailure and is logged, never thrown to the
    /// caller.
    /// </summary>
    private Task<TokenAdminResult> OnTokenAsync(Func<TokenAdminResult> work) =>
        runner.RunAsync(() =>
        {
            try
            {
                return work();
            }
            catch (Exception ex)
            {
                AppLog.Error("Token administration failed", ex);
                return TokenAdminResult.TechnicalFailure;
            }
        });

    // Puts the screen where the server's view of the case says it is.
    private RecoveryProgress Follow(RecoveryView view)
    {
        // The policy is replaced even by null; contacts are kept when the view sends none.
        _policy = view.Policy;
        Contacts = view.Contacts.Count > 0 ? view.Contacts : Contacts;
        AppLog.Info($"Recovery case state {view.State}, reason {view.FailureReason ?? "-"}");
        switch (view.State)
        {
            case RecoveryState.AwaitingCodes:
                // The server's list replaces the local one, and the next unproven channel becomes
                // current.
                VerifiedChannels = view.VerifiedChannels;
                CurrentChannel = NextChannel();
                // A contact is shown only when the server says a code was sent on that channel, so
                // the screen never claims an unsent code.
                CodeSentTo = CurrentChannel != null && view.SentChannels.Contains(CurrentChannel)
                    ? Contacts.FirstOrDefault(c => c.Channel == CurrentChannel)
                    : null;
                return At(RecoveryStage.EnteringCode);
            case RecoveryState.Identified:
                return At(RecoveryStage.ChoosingPin);
            // A leased admin PIN without a local copy cannot be used, so that case drops to the
            // desk below.
            case RecoveryState.AdminPinLeased when _soPin != null:
                return At(RecoveryStage.ChoosingPin);
            case RecoveryState.Completed:
                Forget();
                return At(RecoveryStage.Finished);
            case RecoveryState.Expired:
                Forget();
                return Stop("online.sessionExpired");
        }

        // Any state not matched above, failures included, ends locally at the desk.
        Forget();
        return AtDesk();
    }

    private async Task<RecoveryProgress> FollowCaseAsync()
    {
        try
        {
            return Follow(await api.GetRecoveryAsync(_id!, _session!));
        }
        catch (Exception ex)
        {
            AppLog.Error("Reading the recovery case failed", ex);
            // The case is not forgotten; the holder can try the step again.
            return Stay(Localizer.L("online.unavailable"));
        }
    }

    // What a failed step leaves on screen: the server's refusal decides, and a case that
    // may have moved on is read again.
    private async Task<RecoveryProgress> FailedAsync(Exception ex)
    {
        AppLog.Error("Password recovery step failed", ex);
        if (ex is not RenewalApiException failure)
            return NoAnswer.Is(ex) ? Stay(Localizer.L(NoAnswer.MessageKey(ex))) : Stop("recovery.failed");

        switch (failure.Reason)
        {
            // A code limit on an open case reads the case again; unless that leads to the desk,
            // the message becomes the rate-limit text.
            case "code_limit" when HasOpenCase:
                var followed = await FollowCaseAsync();
                return followed.Stage != RecoveryStage.Desk
                    ? followed with { Message = Localizer.L("online.rateLimited") }
                    : followed;
            // The guard covers both reasons; without an open case they fall through to the status
            // checks below.
            case "wrong_state" or "conflict" when HasOpenCase:
                return await FollowCaseAsync();
            case "desk_required":
            case "limit_reached":
            case "not_implemented":
                Forget();
                return AtDesk();
            case "recovery_in_progress":
                return Stop("recovery.inProgress");
            case "session_invalid":
                Forget();
                return Stop("online.sessionExpired");
            case "channel_unavailable":
                AppLog.Info("Recovery channel unavailable");
                return await EndAtDeskUnavailableAsync("CHANNEL_UNAVAILABLE");
        }

        // A 503 on an open case reads the case again instead of giving up.
        if (failure.Status == HttpStatusCode.ServiceUnavailable)
            return HasOpenCase ? await FollowCaseAsync() : Stop("online.unavailable");

        // AppToken refusals stop the recovery, a 404 on RecoveryStart goes to the desk, a 429
        // keeps the stage, and anything else stops.
        return (failure.Step, failure.Status) switch
        {
            (RenewalApiStep.AppToken, HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized)
                when failure.Code == "invalid_client" => Stop("online.updateRequired"),
            (RenewalApiStep.AppToken, _) => Stop("online.appRefused", failure.Code ?? $"HTTP {(int)failure.Status}"),
            (RenewalApiStep.RecoveryStart, HttpStatusCode.NotFound) => AtDesk(),
            (_, HttpStatusCode.TooManyRequests) => Stay(Localizer.L("online.rateLimited")),
            _ => Stop("recovery.failed"),
        };
    }

    // Reports the case ended with the given reason; a case that cannot be reported expires
    // on its own.
    private async Task EndCaseAsync(string reason)
    {
        try
        {
            // Reported as FAILED with the reason; Forget below runs whether or not this got
            // through.
            await api.CompleteRecoveryAsync(_id!, _session!, "FAILED", reason);
            AppLog.Info("Recovery case ended: " + reason);
        }
        catch (Exception ex)
        {
            AppLog.Error("Ending the recovery case failed; it expires on its own", ex);
        }

        Forget();
    }

    private async Task<RecoveryProgress> EndAtDeskAsync(string reason)
    {
        await EndCaseAsync(reason);
        return AtDesk();
    }

    private void Forget()
    {
        // The admin PIN bytes are zeroed before the reference is dropped, so they do not stay in
        // memory.
        if (_soPin != null) CryptographicOperations.ZeroMemory(_soPin);
        _id = null;
        _session = null;
        _soPin = null;
        _rotatedSerial = null;
        _policy = null;
        CodeSentTo = null;
        CurrentChannel = null;
        VerifiedChannels = [];
    }

    private RecoveryProgress At(RecoveryStage stage)
    {
        _stage = stage;
        return new RecoveryProgress(stage, null);
    }

    /// <summary>
    /// Keeps the stage, so the message appears on the current screen.
    /// </summary>
    private RecoveryProgress Stay(string message) => new(_stage, message);

    private RecoveryProgress AtDesk()
    {
        _stage = RecoveryStage.Desk;
        return new RecoveryProgress(RecoveryStage.Desk, Localizer.L("recovery.desk"));
    }

    private RecoveryProgress Stop(string key, params object[] args)
    {
        _stage = RecoveryStage.Stopped;
        return new RecoveryProgress(RecoveryStage.Stopped, Localizer.L(key, args));
    }

    private enum Reported { Yes, Stale, Lost }
}
