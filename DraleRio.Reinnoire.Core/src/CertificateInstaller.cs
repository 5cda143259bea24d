/*
 * Installs a newly issued certificate response and checks that it landed. A response file is read
 * to bytes, and FindKey looks for a local pending request or certificate with the same public key.
 * When one is found, the certificate goes onto that key through InstallDirect; otherwise
 * CertEnroll does the matching. The overload taking a predecessor skips the search but requires
 * the predecessor's public key. After installing, it verifies the MY store copy and, when the
 * provider can report it, the certificate held on the token.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CERTENROLLLib;

namespace DraleRio.Reinnoire.Core;

/// <summary>
/// Installs an issued response. It goes straight onto the matching local key
/// when there is one, and otherwise leaves the matching and installing to
/// <c>CertEnroll</c>, then checks that the certificate is in the user's MY
/// store with its private key.
/// </summary>
public sealed partial class CertificateInstaller : ICertificateInstaller
{
    /// <summary>
    /// Returns the certificate the token itself holds for a key, or null when the provider can't
    /// report it; a null makes Install settle for store-only verification.
    /// </summary>
    private readonly Func<KeyProviderInfo, byte[]?> _readTokenCertificate;

    // CRYPT_E_NOT_FOUND: CertEnroll holds no pending request for the response.
    private const int CRYPT_E_NOT_FOUND = unchecked((int)0x80092004);

    public CertificateInstaller(Func<KeyProviderInfo, byte[]?>? readTokenCertificate = null)
    {
        _readTokenCertificate = readTokenCertificate ?? TokenCertificate.TryRead;
    }

    /// <summary>The subject of the issued response, and whether its key is on hardware.</summary>
    public ResponseInfo Inspect(string responseFile)
    {
        // Any failure, including an unreadable file, ends in the same empty result as no match, so
        // callers never see an exception from here.
        try
        {
            var match = FindKey(ReadResponse(responseFile));
            if (match is null)
            {
                AppLog.Info("No key on this computer matches the response; leaving it to CertEnroll");
                return new ResponseInfo("", false);
            }
            // The subject comes from the issued certificate, while the hardware flag comes from
            // the provider of the local key it matched.
            return new ResponseInfo(match.Value.Certificate.GetNameInfo(X509NameType.SimpleName, false),
                                    TokenKey.IsHardwareProvider(match.Value.KeyProvider.ProviderName, match.Value.KeyProvider.IsCng));
        }
        catch (Exception ex)
        {
            AppLog.Error("Couldn't inspect the response; installing without our PIN prompt", ex);
            return new ResponseInfo("", false);
        }
    }

    public void Install(string responseFile, string? pin = null)
    {
        // The file is read once, and the same bytes drive both the key search and, when nothing
        // matches, the CertEnroll install.
        var raw = ReadResponse(responseFile);
        var match = FindKey(raw);
        if (match is not null)
        {
            InstallDirect(match.Value.Certificate.RawData, match.Value.KeyProvider, pin);
            return;
        }
        InstallResponse(raw);
    }

    public void Install(byte[] certificateDer, RenewableCertificate predecessor, string? pin = null)
    {
        using var fresh = X509CertificateLoader.LoadCertificate(certificateDer);
        // The encoded public keys are compared byte for byte before anything is written, so a
        // certificate for a different key throws instead of being installed.
        if (!fresh.PublicKey.EncodedKeyValue.RawData.AsSpan()
                .SequenceEqual(predecessor.Certificate.PublicKey.EncodedKeyValue.RawData.AsSpan()))
            throw new InvalidOperationException(Localizer.L("error.keyMismatch"));

        InstallDirect(fresh.RawData, predecessor.KeyProvider, pin);

        // Verify by fingerprint, and through the provider that does the installing when it can.
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.OpenExistingOnly);
        var copies = store.Certificates.Find(X509FindType.FindByThumbprint, fresh.Thumbprint, validOnly: false);
        KeyProviderInfo? provider = null;
        // A thumbprint hit alone isn't enough: the first copy's bytes must equal the new
        // certificate and it must carry readable key provider info.
        if (copies.Count > 0 && copies[0].RawData.AsSpan().SequenceEqual(fresh.RawData))
            provider = KeyProviderInfo.TryRead(copies[0]);
        if (provider is null)
            throw new InvalidOperationException(Localizer.L("error.installNotVerified"));

        // The token is asked through the provider read back from the store copy, not the
        // predecessor's, so the check follows where the store says the key now lives.
        var onToken = _readTokenCertificate(provider);
        if (onToken is null)
        {
            AppLog.Info($"'{provider.ProviderName}' can't report the token's certificate; verified in the store only");
            return;
        }
        if (!onToken.AsSpan().SequenceEqual(fresh.RawData))
            throw new InvalidOperationException(Localizer.L("error.installNotVerified"));
    }

    /// <summary>The legacy path: let CertEnroll match and install the response.</summary>
    private static void InstallResponse(byte[] response)
    {
        try
        {
            var enrollment = new CX509Enrollment();
            enrollment.Initialize(X509CertificateEnrollmentContext.ContextUser);
            // Untrusted chains are allowed; only the not-found error is caught below, so any other
            // COM failure reaches the caller.
            enrollment.InstallResponse(InstallResponseRestrictionFlags.AllowUntrustedCertificate,
                Convert.ToBase64String(response),
                EncodingType.XCN_CRYPT_STRING_BASE64, "");
        }
        catch (COMException ex) when (ex.HResult == CRYPT_E_NOT_FOUND)
        {
            // "No pending certificate requests": the check below decides.
            AppLog.Error("CertEnroll found no pending request for the response", ex);
        }

        // What a completed install must guarantee: the response is in MY and
        // its private key belongs to it.
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        // Success needs at least one certificate from the response in MY by thumbprint with key
        // provider info; this runs even after a caught not-found error, which can still end in
        // success.
        var inMy = LoadCertificates(response).Any(issued =>
            store.Certificates.Find(X509FindType.FindByThumbprint, issued.Thumbprint, false)
                 .Any(c => KeyProviderInfo.TryRead(c) is not null));
        if (!inMy)
            throw new InvalidOperationException(Localizer.L("error.install.noMatchingKey"));
    }

    /// <summary>The local certificate the response was issued for, found by public key.</summary>
    internal static (X509Certificate2 Certificate, KeyProviderInfo KeyProvider)? FindKey(byte[] response)
    {
        var issued = LoadCertificates(response);
        // A pending request is found before an older certificate sharing the key; a store that
        // doesn't exist makes Open throw and is skipped.
        foreach (var storeName in new[] { "REQUEST", "My" })   // the pending request first
        {
            using var store = new X509Store(storeName, StoreLocation.CurrentUser);
            try { store.Open(OpenFlags.OpenExistingOnly); }
            catch (CryptographicException) { continue; }

            foreach (var candidate in store.Certificates)
                foreach (var cert in issued)
                    if (cert.GetPublicKey().AsSpan().SequenceEqual(candidate.GetPublicKey()))
                    {
                        var provider = KeyProviderInfo.TryRead(candidate);
                        // A candidate with the right key but no readable provider info is passed
                        // over; the result pairs the issued certificate, not the local candidate,
                        // with that provider.
                        if (provider is not null) return (cert, provider);
                    }
        }
        return null;
    }

    // -- Wire format ---------------------------------------------------------

    /// <summary>
    /// The response as a single certificate, or, when it doesn't load as one
    /// (e.g. a multi-cert PKCS#7 blob), as whatever
    /// <see cref="X509Certificate2Collection.Import(byte[])"/> reads from it.
    /// </summary>
    private static X509Certificate2Collection LoadCertificates(byte[] response)
    {
        try
        {
            return new X509Certificate2Collection { X509CertificateLoader.LoadCertificate(response) };
        }
        catch (CryptographicException)
        {
            var combined = new X509Certificate2Collection();
            combined.Import(response);
            return combined;
        }
    }

    internal static byte[] ReadResponse(string responseFile)
    {
        try
        {
            // A file holding one certificate comes back as its raw DER bytes; anything the loader
            // rejects, such as a PKCS#7 response, is returned as the file's own bytes.
            using var cert = X509CertificateLoader.LoadCertificateFromFile(responseFile);
            return cert.RawData;
        }
        catch (CryptographicException)
        {
            return File.ReadAllBytes(responseFile);
        }
    }
}
