/*
 * Records for renewing a certificate online: gateway settings, whether a new key is needed, and
 * the gateway's authorization listing accepted keys. Choose picks the first RSA size from an
 * authorization, and SizesToTry builds the retry list that starts with that pick.
 */
namespace DraleRio.Reinnoire.Core.Online;

public sealed record RekeyInfo(bool Required, string? Reason, string? NewSubject, bool CsrAccepted, bool DeskFallback);

public sealed record RenewalApiOptions(
    Uri TokenUrl,
    string ClientId,
    string ClientSecret,
    Uri ApiBaseUrl,
    bool SignedCsr = false,
    bool Recovery = false,
    bool Rekey = false);

/// <summary>
/// The key the gateway will certify: a signing algorithm and its size.
/// </summary>
public sealed record RekeyKeySpec(string Algorithm, int Bits)
{
    public const string Rsa = "RSA";

    public bool IsRsa => string.Equals(Algorithm, Rsa, StringComparison.OrdinalIgnoreCase);

    /// <summary>The key to mint first: the recommended key when it is RSA and
    /// its size is among the accepted RSA keys, otherwise the largest accepted
    /// RSA key.</summary>
    public static RekeyKeySpec Choose(RekeyAuthorization authorization)
    {
        // Non-RSA entries and sizes of zero or less are dropped.
        var supported = authorization.AcceptedKeys
            .Where(k => k.IsRsa && k.Bits > 0)
            .ToList();

        var recommended = authorization.RecommendedKey;
        // Example: with RSA 2048 and 3072 accepted, a recommended RSA 2048 is returned as given,
        // while a recommended 4096 or non-RSA key yields 3072.
        if (recommended is { IsRsa: true } && supported.Any(k => k.Bits == recommended.Bits))
            return recommended;

        // With no usable RSA key, MaxBy returns null.
        return supported.MaxBy(k => k.Bits)!;
    }

    /// <summary>Sizes to try, in order: the first key, then each larger
    /// accepted RSA size.</summary>
    public static IReadOnlyList<RekeyKeySpec> SizesToTry(RekeyAuthorization authorization, RekeyKeySpec first)
    {
        List<RekeyKeySpec> sizes = [first];
        // Example: first 2048 with accepted 3072, 4096, 4096 gives 2048, 3072, 4096.
        sizes.AddRange(authorization.AcceptedKeys
            .Where(k => k.IsRsa && k.Bits > first.Bits)
            .Select(k => k.Bits)
            .Distinct()
            .Order()
            .Select(bits => new RekeyKeySpec(Rsa, bits)));
        return sizes.AsReadOnly();
    }
}

public sealed record RekeyAuthorization(
    string Challenge,
    byte[] SubjectDer,
    IReadOnlyList<RekeyKeySpec> AcceptedKeys,
    RekeyKeySpec? RecommendedKey,
    string? KeyLabel,
    string? OldKeySignatureMode = null)
{
    public override string ToString() =>
        $"RekeyAuthorization {{ label {KeyLabel}, accepted [{string.Join(", ", AcceptedKeys.Select(k => $"{k.Algorithm}/{k.Bits}"))}] }}";
}
