/*
 * The admin PIN rotation of a recovery case: RotateAsync leases the admin PIN, changes it on the
 * leased token through RotateOnTokenAsync and reports the outcome. A rotated token keeps its new
 * admin PIN in _soPin, and _rotatedSerial names it, for ResetPasswordAsync to set the login PIN.
 */
namespace DraleRio.Reinnoire.Core.Online;

public sealed partial class TokenRecovery
{
    // Leases the admin PIN, rotates it on the token and reports that. Null lets the login
    // PIN be set; anything else is what the holder sees instead.
    private async Task<RecoveryProgress?> RotateAsync(TokenAdminInfo info)
    {
        RecoveryLease lease;
        try
        {
            lease = await api.LeaseAdminPinAsync(_id!, _session!);
        }
        catch (Exception ex)
        {
            return await FailedAsync(ex);
        }

        // The lease wipes both PINs when it is disposed, so the new admin PIN is copied out.
        using (lease)
        {
            AppLog.Info($"Admin PIN leased for token {info.Serial}, pending reused: {lease.PendingReused}");
            // The token is found by the leased serial, so the leased PIN never goes to another token.
            var (outcome, authenticatedWith) = await RotateOnTokenAsync(lease, lease.SerialNumber);
            AppLog.Info($"Rotating the admin PIN: {outcome}, authenticated with {authenticatedWith}");
            if (outcome == "SUCCEEDED") (_soPin, _rotatedSerial) = (lease.PendingAdminPin.ToArray(), lease.SerialNumber);
            var reported = await ReportLeaseAsync(lease.LeaseId, outcome, authenticatedWith);

            // A reader hiccup leaves the admin PIN unknown: a later try leases again, and the
            // server offers the same pending PIN.
            if (outcome == "TECHNICAL_FAILURE") return Stay(Localizer.L("recovery.reset.retry"));
            if (outcome != "SUCCEEDED") return await EndAtDeskAsync(outcome);
            if (reported != Reported.Stale) return null;
            // The case moved on meanwhile: one still waiting for the PIN lets the setting go ahead.
            var followed = await FollowCaseAsync();
            return followed.Stage == RecoveryStage.ChoosingPin && followed.Message == null ? null : followed;
        }
    }

    // Tells the server what became of the lease, sending again a few times like the
    // completion; a lost report leaves the server to learn it from the completion.
    private async Task<Reported> ReportLeaseAsync(string leaseId, string outcome, string authenticatedWith)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                await api.ReportLeaseAsync(_id!, _session!, leaseId, outcome, authenticatedWith);
                return Reported.Yes;
            }
            catch (RenewalApiException ex) when (ex.Reason is "wrong_state" or "conflict")
            {
                AppLog.Error("The lease report came too late for the case", ex);
                return Reported.Stale;
            }
            catch (Exception ex) when (IsWorthResending(ex) && attempt < ReportAttempts)
            {
                AppLog.Error($"Reporting the lease failed, attempt {attempt}", ex);
                await _delay(ReportBackoff);
            }
            catch (Exception ex)
            {
                AppLog.Error("Reporting the lease failed", ex);
                return Reported.Lost;
            }
        }
    }
}
