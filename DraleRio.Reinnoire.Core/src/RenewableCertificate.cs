/*
 * Pairs a certificate with the provider of its private key for display and expiry decisions. It
 * gives names, serial, provider name and the days left, and flags a certificate within thirty days
 * of expiry as expiring soon.
 */
using System.Security.Cryptography.X509Certificates;

namespace DraleRio.Reinnoire.Core;

public sealed class RenewableCertificate
{
    public const int ExpiringSoonDays = 30;

    public RenewableCertificate(X509Certificate2 certificate, KeyProviderInfo keyProvider)
    {
        Certificate = certificate;
        KeyProvider = keyProvider;
    }

    public X509Certificate2 Certificate { get; }
    public KeyProviderInfo? KeyProvider { get; }
    public string Thumbprint => Certificate.Thumbprint;
    public string DisplayName => Certificate.GetNameInfo(X509NameType.SimpleName, false);
    public string IssuerName => Certificate.GetNameInfo(X509NameType.SimpleName, true);

    // The holder's full name from the certificate's own subject, from the
    // structured givenName (2.5.4.42) and surname (2.5.4.4) fields, given
    // name first. Falls back to the certificate's display name (CN) when
    // either field is absent.
    public string HolderName
    {
        get
        {
            string? given = null;
            string? surname = null;
            // RDNs are taken in reversed order and the first value of each type found is kept;
            // multi-valued RDNs are skipped.
            foreach (var rdn in Certificate.SubjectName.EnumerateRelativeDistinguishedNames(reversed: true))
            {
                if (rdn.HasMultipleElements) continue;
                var type = rdn.GetSingleElementType();
                if (type.Value == "2.5.4.42") { if (given == null) given = rdn.GetSingleElementValue(); }
                else if (type.Value == "2.5.4.4") { if (surname == null) surname = rdn.GetSingleElementValue(); }
            }
            // Example: givenName X and surname Y give "X Y", while a subject with only a CN gives
            // the CN's simple name.
            if (string.IsNullOrWhiteSpace(given) || string.IsNullOrWhiteSpace(surname))
                return DisplayName;
            return given + " " + surname;
        }
    }

    public string SerialNumber => Certificate.SerialNumber;
    public DateTime NotAfter => Certificate.NotAfter;
    public string ProviderName => KeyProvider?.ProviderName ?? "";

    /// <summary>
    /// Partial days are rounded up: 29.2 days left gives 30, 0.5 gives 1, and a date already passed
    /// gives zero or a negative count.
    /// </summary>
    public int DaysRemaining(DateTime now) => (int)Math.Ceiling((NotAfter - now).TotalDays);

    public ExpiryState GetExpiryState(DateTime now)
    {
        // This runs before the day count. Example: exactly 30.0 days left counts as 30 and is
        // ExpiringSoon, while 30.1 days counts as 31 and is Valid.
        if (NotAfter <= now) return ExpiryState.Expired;
        return DaysRemaining(now) <= ExpiringSoonDays ? ExpiryState.ExpiringSoon : ExpiryState.Valid;
    }
}
