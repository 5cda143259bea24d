/*
 * Administers a token through its PKCS#11 module. Inspect finds the token that carries a given
 * certificate and reports its serial, its PIN length bounds and its security-officer retry risk.
 * The other operations use that serial to find the token again, because each call loads the module
 * afresh and the class holds no state between calls. Every security-officer operation goes through
 * WithSoLogin, which logs in as SO, runs one piece of work, logs out and turns any PKCS#11 return
 * code into a TokenAdminResult.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace DraleRio.Reinnoire.Core;

/// <summary>
/// The token's PKCS#11 module, for what a CSP/KSP cannot do: logging in as
/// security officer, and telling the token's own answer apart from a token
/// that was taken out of the reader.
/// </summary>
public sealed class Pkcs11TokenAdmin : ITokenAdmin
{
    public TokenAdminInfo? Inspect(byte[] certificateDer)
    {
        using IPkcs11Library library = Pkcs11Module.Load();

        // Only slots with a token present are walked, and the first slot whose read-only session
        // Pkcs11Module.Carries accepts for the certificate wins.
        foreach (ISlot slot in library.GetSlotList(SlotsType.WithTokenPresent))
        {
            using ISession session = slot.OpenSession(SessionType.ReadOnly);
            if (!Pkcs11Module.Carries(session, certificateDer))
                continue;

            ITokenInfo token = slot.GetTokenInfo();
            // The serial is trimmed here and in WithSoLogin alike, so the value returned is the
            // one that later matches a slot.
            return new TokenAdminInfo(
                token.SerialNumber?.Trim() ?? "",
                Length(token.MinPinLen), Length(token.MaxPinLen),
                Risk(token.TokenFlags));
        }
        // Null when no present token carries the certificate, which includes the case where no
        // token is present at all.
        return null;
    }

    // Whether the login went through tells a rejected current PIN apart from
    // a rejected new one.
    public SoPinChange ChangeSoPin(string serial, byte[] current, byte[] next)
    {
        var loggedIn = false;
        // afterLogin runs only after Login has returned, so loggedIn stays false when the current
        // PIN is refused, and it turns true before SetPin can refuse the new one.
        TokenAdminResult result = WithSoLogin(serial, current, () => loggedIn = true,
            session => session.SetPin(current, next));
        return new SoPinChange(result, loggedIn);
    }

    /// <summary>
    /// Logs in and straight out with no work, so Done means the token accepted this SO PIN.
    /// </summary>
    public TokenAdminResult ConfirmSoPin(string serial, byte[] soPin) =>
        WithSoLogin(serial, soPin, afterLogin: null, _ => { });

    public TokenAdminResult InitUserPin(string serial, byte[] soPin, byte[] newPin) =>
        WithSoLogin(serial, soPin, afterLogin: null, session => session.InitPin(newPin));

    private static TokenAdminResult WithSoLogin(string serial, byte[] soPin,
        Action? afterLogin, Action<ISession> work)
    {
        try
        {
            using IPkcs11Library library = Pkcs11Module.Load();
            // The token is matched by its trimmed serial, ignoring case; if several tokens match,
            // the first one is used.
            ISlot? slot = library.GetSlotList(SlotsType.WithTokenPresent)
                .FirstOrDefault(s => string.Equals(s.GetTokenInfo().SerialNumber?.Trim(),
                    serial, StringComparison.OrdinalIgnoreCase));
            if (slot == null)
            {
                AppLog.Info("The token is no longer in the reader");
                return TokenAdminResult.TechnicalFailure;
            }

            using ISession session = slot.OpenSession(SessionType.ReadWrite);
            // If Login throws, no logout is attempted and the PKCS#11 error goes straight to the
            // catch below.
            session.Login(CKU.CKU_SO, soPin);
            afterLogin?.Invoke();
            // Logout runs even when the work throws, so the SO session is not left logged in.
            try { work(session); }
            finally { LogoutQuietly(session); }
            return TokenAdminResult.Done;
        }
        catch (Pkcs11Exception ex)
        {
            AppLog.Info($"PKCS#11 {ex.Method} answered {ex.RV}");
            return ToResult(ex.RV);
        }
        catch (Exception ex)
        {
            AppLog.Error("Token administration failed", ex);
            return TokenAdminResult.TechnicalFailure;
        }
    }

    /// <summary>
    /// Example: CKR_PIN_LEN_RANGE from InitPin becomes PinRejected, and any code not listed here
    /// becomes TechnicalFailure.
    /// </summary>
    internal static TokenAdminResult ToResult(CKR value) => value switch
    {
        CKR.CKR_PIN_INCORRECT => TokenAdminResult.PinIncorrect,
        CKR.CKR_PIN_LOCKED => TokenAdminResult.PinLocked,
        CKR.CKR_PIN_INVALID or CKR.CKR_PIN_LEN_RANGE
            or CKR.CKR_PIN_TOO_WEAK => TokenAdminResult.PinRejected,
        _ => TokenAdminResult.TechnicalFailure,
    };

    // A lock outranks the final-try and count-low flags.
    internal static SoRetryRisk Risk(bool locked, bool finalTry, bool countLow) =>
        locked ? SoRetryRisk.Locked
        : finalTry ? SoRetryRisk.Final
        : countLow ? SoRetryRisk.Low
        : SoRetryRisk.Normal;

    /// <summary>
    /// Feeds the token's three SO PIN flags into the ranking above; for example, locked and
    /// final-try both set gives Locked.
    /// </summary>
    private static SoRetryRisk Risk(ITokenFlags flags) =>
        Risk(flags.SoPinLocked, flags.SoPinFinalTry, flags.SoPinCountLow);

    /// <summary>
    /// PIN bounds arrive as ulong, and both 0 and anything above int.MaxValue come out as 0: 4
    /// stays 4, while ulong.MaxValue becomes 0.
    /// </summary>
    private static int Length(ulong value) => value is > 0 and <= int.MaxValue ? (int)value : 0;

    private static void LogoutQuietly(ISession session)
    {
        // Failures here are only logged, because a throw from inside the finally would replace the
        // work's result or its own exception.
        try { session.Logout(); }
        catch (Exception ex) { AppLog.Error("Logging out of the token failed", ex); }
    }
}
