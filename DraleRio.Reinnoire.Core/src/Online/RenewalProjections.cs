/*
 * Shapes a renewal's state for display and holds its emailed links. RenewalStatus derives its
 * payment flags from PaymentRequired, PaymentReceived and PaymentSettled. When the nullable inputs
 * are null, it falls back so that older projections still show a Pay control. For example, if
 * PaymentReceived is null and PaymentSettled is true, PaymentIn is true, so the payment is neither
 * confirming nor deferred. RenewalLink and RenewalActions carry the identification and payment
 * links, and RenewalLink's text form leaves out the URL.
 */
using System;

namespace DraleRio.Reinnoire.Core.Online;

/// <summary>
/// Everything the portal needs to render the renewal's screen and gate its
/// Pay control.
/// </summary>
/// <remarks>
/// Every new key on this projection defaults to its null/false value so the
/// constructor stays backwards-compatible with callers that predate them.
/// </remarks>
public sealed record RenewalStatus(
    string EnrollmentId,
    RenewalStage Stage,
    long Version,
    bool IdentificationSatisfied,
    bool Approved,
    bool PaymentSettled,
    string? ProductId = null,
    string? ProductName = null,
    int? ValidityMonths = null,
    bool? PaymentRequired = null,
    RenewalPayer? Payer = null,
    bool? PaymentReceived = null,
    bool DeskRequired = false,
    bool PredecessorExpired = false,
    bool? BillingEditable = null,
    RekeyInfo? Rekey = null)
{
    /// <summary>
    /// Only Completed, Abandoned and Failed count as terminal, and every other stage reads as still
    /// in progress.
    /// </summary>
    public bool IsTerminal => Stage is
        RenewalStage.Completed or RenewalStage.Abandoned or RenewalStage.Failed;

    /// <summary>
    /// Defaults to true for a status projection that predates billing
    /// overrides, so the portal never hides a Pay control on that basis
    /// alone.
    /// </summary>
    public bool HasPaymentStep => PaymentRequired != false;

    /// <summary>
    /// The request's payment-in half. Falls back to the payment-record flag
    /// for a projection that predates <see cref="RenewalStatus.PaymentReceived"/>.
    /// </summary>
    public bool PaymentIn => PaymentReceived ?? PaymentSettled;

    /// <summary>
    /// The payment is in but not yet settled — renders as "payment
    /// confirming", not "pay".
    /// </summary>
    public bool PaymentBeingConfirmed => HasPaymentStep && PaymentIn && !PaymentSettled;

    /// <summary>
    /// The payment record is already signed off (<see
    /// cref="RenewalStatus.PaymentSettled"/>) but
    /// <see cref="RenewalStatus.PaymentReceived"/> is still false. Renders as
    /// "payment deferred".
    /// </summary>
    public bool PaymentDeferred => HasPaymentStep && !PaymentIn && PaymentSettled;
}

/// <summary>
/// An emailed link with its expiry.
/// </summary>
public sealed record RenewalLink(string Url, DateTimeOffset ExpiresAt)
{
    /// <summary>
    /// Leaves the URL out of the text form.
    /// </summary>
    public override string ToString() => $"RenewalLink {{ expires {ExpiresAt:O} }}";
}

/// <summary>
/// The identification and payment links for a renewal.
/// </summary>
public sealed record RenewalActions(
    RenewalLink Identification,
    RenewalLink Payment)
{
    /// <summary>
    /// Both links are null in this instance, so callers compare against None before reading
    /// Identification or Payment. Records compare by value, so any instance built with two null
    /// links also equals None.
    /// </summary>
    public static readonly RenewalActions None = new(null!, null!);
}
