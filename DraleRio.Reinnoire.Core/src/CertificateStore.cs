/*
 * Lists the current user's certificates from the DraleRio issuer whose keys sit on a hardware
 * token that is present now, and removes certificates by thumbprint. ListRenewable narrows MY by
 * issuer, keeps those with key provider info, filters to plugged tokens, drops superseded ones and
 * orders the rest.
 */
using System.Security.Cryptography.X509Certificates;

namespace DraleRio.Reinnoire.Core;

/// <summary>
/// Finds the current user's DraleRio certificates whose private keys are on a
/// plugged hardware token.
/// </summary>
public sealed class CertificateStore : ICertificateStore
{
    /// <summary>
    /// Serves both as the substring in the store's issuer search and as the prefix IssuedByDraleRio
    /// looks for in the issuer's CN or O.
    /// </summary>
    public const string IssuerFilter = "DraleRio";

    /// <summary>
    /// When set, replaces the whole presence check in OnPluggedToken, including its
    /// hardware-provider test.
    /// </summary>
    private readonly Func<KeyProviderInfo, bool>? _isOnPluggedToken;

    /// <param name="isOnPluggedToken">Overrides the token probe.</param>
    public CertificateStore(Func<KeyProviderInfo, bool>? isOnPluggedToken = null)
    {
        _isOnPluggedToken = isOnPluggedToken;
    }

    /// <summary>
    /// Every DraleRio certificate that has its private key on a plugged token,
    /// without those a later certificate for the same subject and key
    /// supersedes: the ones that can be renewed.
    /// </summary>
    public IReadOnlyList<RenewableCertificate> ListRenewable()
    {
        var now = DateTime.Now;
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.OpenExistingOnly);

        // FindByIssuerName matches loosely, so IssuedByDraleRio narrows it; dropping null
        // providers here is what lets later code use KeyProvider with the null-forgiving operator.
        var candidates = store.Certificates
            .Find(X509FindType.FindByIssuerName, IssuerFilter, validOnly: false)
            .Where(c => IssuedByDraleRio(c.IssuerName))
            .Select(c => new RenewableCertificate(c, KeyProviderInfo.TryRead(c)))
            .Where(c => c.KeyProvider is not null)
            .ToList();

        return WithoutSuperseded(OnPluggedToken(candidates).ToList())
               .OrderBy(c => c.NotAfter <= now)      // valid ones first, expired ones after them
               .ThenBy(c => c.NotAfter)
               .ToList();
    }

    /// <summary>
    /// Deletes every copy of the certificate with this thumbprint from the
    /// user's store.
    /// </summary>
    public void Remove(string thumbprint)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);
        // When no copy matches, nothing is removed and nothing is logged.
        foreach (var copy in store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false))
        {
            store.Remove(copy);
            AppLog.Info($"Removed the store copy of {thumbprint} after its rekey");
        }
    }

    /// <summary>
    /// Keeps certificates whose key is on a hardware token that is present now:
    /// by the provider's list of present containers, or, when it can't list
    /// them, by probing each key.
    /// </summary>
    private IEnumerable<RenewableCertificate> OnPluggedToken(List<RenewableCertificate> candidates)
    {
        if (_isOnPluggedToken is not null)
            return candidates.Where(c => _isOnPluggedToken(c.KeyProvider!));

        var kept = new List<RenewableCertificate>();
        foreach (var group in candidates.GroupBy(c => (c.KeyProvider!.ProviderName, c.KeyProvider.IsCng)))
        {
            // Providers that aren't hardware are dropped as a whole group before any token is
            // queried.
            if (!TokenKey.IsHardwareProvider(group.Key.ProviderName, group.Key.IsCng)) continue;
            var containers = TokenKey.PresentContainers(group.Key.ProviderName, group.Key.IsCng);
            // A null list means the provider can't enumerate its containers, so each key is
            // probed; otherwise a certificate stays only if its container name is listed.
            if (containers is null) { kept.AddRange(group.Where(c => TokenKey.IsPresent(c.KeyProvider!))); continue; }
            kept.AddRange(group.Where(c => containers.Contains(c.KeyProvider!.ContainerName)));
        }
        return kept;
    }

    internal static bool IssuedByDraleRio(X500DistinguishedName issuer)
    {
        return issuer.EnumerateRelativeDistinguishedNames(reversed: true).Any(rdn =>
        {
            var type = rdn.GetSingleElementType().Value;
            return type is "2.5.4.3" or "2.5.4.10"
                && rdn.GetSingleElementValue()?.StartsWith(IssuerFilter, StringComparison.OrdinalIgnoreCase) == true;
        });
    }

    /// <summary>
    /// Drops a certificate when another one with the same subject and public
    /// key was issued later and expires later.
    /// </summary>
    internal static IEnumerable<RenewableCertificate> WithoutSuperseded(
        IReadOnlyList<RenewableCertificate> all)
    {
        // Example: same subject and key, A valid 2023 to 2025 and B valid 2024 to 2026, drops A;
        // when the two share a NotBefore, neither is dropped.
        return all.Where(c => !all.Any(newer =>
            newer.NotAfter > c.NotAfter
            && newer.Certificate.NotBefore > c.Certificate.NotBefore
            && newer.Certificate.SubjectName.RawData.AsSpan()
                   .SequenceEqual(c.Certificate.SubjectName.RawData)
            && newer.Certificate.GetPublicKey().AsSpan()
                   .SequenceEqual(c.Certificate.GetPublicKey())));
    }
}
