/*
 * Carries billing data, errors and promo-code state to the billing form, with an optional async
 * checker for codes; BillingAnswer pairs edited data with a promo result.
 */
namespace DraleRio.Reinnoire.Core.Online;

/// Everything the form needs to decide what to show.
public sealed record BillingPrompt(BillingData? Current, BillingData? Draft = null, string? Error = null,
    bool Incomplete = false, bool BeforeOrder = false,
    Func<string, Task<PromoCheck>>? CheckPromo = null, PromoCheck? Promo = null, string? PromoError = null)
{
    /// Nothing to confirm; just the form.
    public bool FormOnly => Current is null || Incomplete;
}

public sealed record BillingAnswer(BillingData Changed, PromoCheck? Promo = null);

public sealed record PromoCheck(string Code, PromoQuote? Quote, string? Error = null)
{
    /// <summary>
    /// A null quote counts as not accepted, whatever Error holds.
    /// </summary>
    public bool Accepted => Quote is { Valid: true };

    public override string ToString() => $"PromoCheck {{ accepted={Accepted} }}";
}
