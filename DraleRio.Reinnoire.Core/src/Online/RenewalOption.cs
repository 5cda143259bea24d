namespace DraleRio.Reinnoire.Core.Online;

/// <summary>
/// A product the user can renew their certificate with.
///
/// <paramref name="ProductId"/> is the product's identifier, not its
/// human name.
/// </summary>
public sealed record RenewalOption(
    string ProductId,
    string Name,
    int ValidityMonths,
    decimal? Price,
    string Currency,
    bool IsDefault,
    bool HolderPays = true);

/// <summary>
/// A renewal order the server reports as having already been set up.
///
/// <paramref name="ValidityMonths"/> is null when the server did not
/// give one.
/// </summary>
public sealed record ExistingRenewalOrder(
    string ProductId,
    string ProductName,
    int? ValidityMonths);
