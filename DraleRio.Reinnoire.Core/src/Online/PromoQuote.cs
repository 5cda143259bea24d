namespace DraleRio.Reinnoire.Core.Online;

/// <summary>The server's price for a promo code.</summary>
public sealed record PromoQuote(bool Valid, string Code, string? Reason = null, string? CampaignName = null,
    decimal? ListPrice = null, decimal? Discount = null, decimal? FinalPrice = null, string? Currency = null,
    decimal? ListTotal = null, decimal? FinalTotal = null, bool Free = false);
