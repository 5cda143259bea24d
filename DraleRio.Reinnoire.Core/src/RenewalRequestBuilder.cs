/*
 * Makes certificate requests signed by the certificate's existing key, opened through its own
 * provider. NewRequest opens the key, sets SHA-256 and takes the subject from raw bytes.
 * CreateRequest and CreateChallengeRequest then add their own extension or attribute choices, sign
 * through Sign and may hand the result to Wrap for a CMS signature by the same key.
 * CreateChallengeRequest also applies the token rule first and verifies the finished request with
 * SelfCheck.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CERTENROLLLib;

namespace DraleRio.Reinnoire.Core;

/// <summary>
/// Builds renewal requests on the certificate's own key through CertEnroll,
/// signed with SHA-256 and carrying the current certificate's subject byte for
/// byte. A provider that refuses the hash (NTE_BAD_ALGID) is reported as a
/// <see cref="WeakSignatureException"/>.
/// </summary>
public sealed partial class RenewalRequestBuilder : IRenewalRequestBuilder
{
    private const string ChallengePasswordOid = "1.2.840.113549.1.9.7";
    private const string Sha256Oid = "2.16.840.1.101.3.4.2.1";
    private const string SubjectKeyIdentifierOid = "2.5.29.14";
    private const string KeyUsageOid = "2.5.29.15";

    // NTE_BAD_ALGID (0x80090008), as a signed HRESULT.
    private const int NTE_BAD_ALGID = -2146893816;
    /// <summary>
    /// When false, EnsureTokenKey accepts a key held by any provider.
    /// </summary>
    private readonly bool _requireTokenKey;

    public RenewalRequestBuilder(bool requireTokenKey = true, bool wrapFileRequests = false)
    {
        _requireTokenKey = requireTokenKey;
        WrapsFileRequests = wrapFileRequests;
    }

    /// <summary>
    /// When set, a plain renewal's request is wrapped in a signed CMS and
    /// returned as a PEM "CMS" block instead of a bare PKCS#10.
    /// </summary>
    public bool WrapsFileRequests { get; }

    /// <summary>
    /// True only when the certificate has a key provider and that provider is a hardware one; the
    /// result does not depend on requireTokenKey.
    /// </summary>
    public bool RequiresPin(RenewableCertificate certificate)
    {
        KeyProviderInfo? key = certificate.KeyProvider;
        return key is not null && TokenKey.IsHardwareProvider(key.ProviderName, key.IsCng);
    }

    public void EnsureTokenKey(RenewableCertificate certificate)
    {
        // A missing key provider fails even when requireTokenKey is off.
        KeyProviderInfo key = certificate.KeyProvider
            ?? throw new InvalidOperationException(Localizer.L("error.noPrivateKey"));
        if (_requireTokenKey && !TokenKey.IsHardwareProvider(key.ProviderName, key.IsCng))
            throw new TokenKeyRequiredException();
    }

    public string CreateRequest(RenewableCertificate certificate, string? pin = null)
    {
        // The CSR carries the certificate's own subject, byte for byte, so the
        // name cannot drift and a non-Latin name needs no retyping.
        string encoded = WithPin(certificate, pin, p =>
        {
            CX509CertificateRequestPkcs10 request = NewRequest(certificate, certificate.Certificate.SubjectName.RawData, p);
            // The subject key identifier and key usage extensions are left out
            // of the request.
            foreach (string suppressed in new[] { SubjectKeyIdentifierOid, KeyUsageOid })
            {
                CObjectId suppressedOid = new();
                suppressedOid.InitializeFromValue(suppressed);
                request.SuppressOids.Add(suppressedOid);
            }
            // When wrapping, plain base64 is requested so it can be decoded back to DER for the
            // CMS; otherwise CertEnroll's base64 with request header lines is returned as is, so
            // encoded holds text in both cases.
            return Sign(request, WrapsFileRequests ? EncodingType.XCN_CRYPT_STRING_BASE64 : EncodingType.XCN_CRYPT_STRING_BASE64REQUESTHEADER);
        });

        if (!WrapsFileRequests)
            return encoded;

        // The CMS is signed by the same key, with the same pin, after the request itself has been
        // signed.
        byte[] cms = Wrap(Convert.FromBase64String(encoded), certificate, pin);
        // The PEM label is CMS, and a newline is appended after the block.
        return PemEncoding.WriteString("CMS".AsSpan(), cms) + "\n";
    }

    /// <summary>
    /// A request on the certificate's current key that carries the given
    /// subject byte for byte and the challenge as its only attribute, checked
    /// before it is returned and optionally wrapped in a signed CMS.
    /// </summary>
    public byte[] CreateChallengeRequest(RenewableCertificate certificate, byte[] subjectDer,
        string challenge, string? pin = null, bool signed = false)
    {
        // Runs before the key is opened, so a key that is not on a token is refused without any
        // provider call.
        EnsureTokenKey(certificate);

        byte[] der = WithPin(certificate, pin, p =>
        {
            CX509CertificateRequestPkcs10 request = NewRequest(certificate, subjectDer, p);
            // Keeps CertEnroll from adding its default extensions and attributes, which SelfCheck
            // would otherwise reject.
            request.SuppressDefaults = true;

            var writer = new AsnWriter(AsnEncodingRules.DER);
            writer.WriteCharacterString(UniversalTagNumber.UTF8String, challenge);

            CObjectId oid = new();
            oid.InitializeFromValue(ChallengePasswordOid);
            CX509Attribute attribute = new();
            // The attribute value is the DER UTF8String from above, handed to CertEnroll as
            // base64.
            attribute.Initialize(oid, EncodingType.XCN_CRYPT_STRING_BASE64, Convert.ToBase64String(writer.Encode()));
            CX509Attributes attributes = new();
            attributes.Add(attribute);
            CCryptAttribute cryptAttribute = new();
            cryptAttribute.InitializeFromValues(attributes);
            request.CryptAttributes.Add(cryptAttribute);

            // The plain base64 is decoded to get the DER bytes that SelfCheck and Wrap need.
            return Convert.FromBase64String(Sign(request, EncodingType.XCN_CRYPT_STRING_BASE64));
        });

        // Example: if the request carries another key than the certificate's, or any extension,
        // this throws and nothing is returned.
        SelfCheck(der, certificate.Certificate, subjectDer);

        return signed ? Wrap(der, certificate, pin) : der;
    }

    private static byte[] Wrap(byte[] der, RenewableCertificate certificate, string? pin) =>
        SignedRequest.Wrap(der, certificate.Certificate,
            data => WithPin(certificate, pin, p =>
            {
                try
                {
                    // Signs with the certificate's RSA key using SHA-256 and PKCS#1 v1.5 padding;
                    // a provider that refuses SHA-256 surfaces as WeakSignatureException, as in
                    // Sign.
                    return TokenKeys.WithRsa(certificate.KeyProvider!, p, key =>
                        key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                }
                catch (Exception ex) when (IsUnsupportedHash(ex))
                {
                    throw new WeakSignatureException(ex);
                }
            }));

    // A provider DLL that cannot be loaded is reported as such rather than as
    // the raw COM error.
    private static T BuildOrExplain<T>(Func<string?, T> build, string? pin)
    {
        try { return build(pin); }
        catch (Exception ex) when (ProviderMissingException.Matches(ex))
        {
            throw new ProviderMissingException(ex);
        }
    }

    private static string Sign(CX509CertificateRequestPkcs10 request, EncodingType encoding)
    {
        // The enrollment object signs the request with the request's own private key when it
        // produces the encoded form.
        CX509Enrollment enrollment = new();
        enrollment.InitializeFromRequest(request);
        try
        {
            return enrollment.CreateRequest(encoding);
        }
        catch (Exception ex) when (IsUnsupportedHash(ex))
        {
            throw new WeakSignatureException(ex);
        }
    }

    // Matched by HResult anywhere in the chain, never by message.
    internal static bool IsUnsupportedHash(Exception ex)
    {
        // Example: an exception whose HResult is NTE_BAD_ALGID still matches when it is wrapped
        // inside another exception.
        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            if (current.HResult == NTE_BAD_ALGID)
                return true;
        }
        return false;
    }

    internal static void SelfCheck(byte[] der, X509Certificate2 certificate, byte[] subjectDer)
    {
        // Loading verifies the request's signature and, with UnsafeLoadCertificateExtensions,
        // fills CertificateExtensions so that the extension count means something.
        CertificateRequest request = CertificateRequest.LoadSigningRequest(der, HashAlgorithmName.SHA256,
            CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions, RSASignaturePadding.Pkcs1);
        if (!request.SubjectName.RawData.AsSpan().SequenceEqual(subjectDer))
            throw new InvalidOperationException("The request subject differs from the certificate's subject.");
        // The request must carry the certificate's current key; a request made with any other key
        // fails here.
        if (!request.PublicKey.EncodedKeyValue.RawData.AsSpan().SequenceEqual(certificate.PublicKey.EncodedKeyValue.RawData))
            throw new InvalidOperationException("The request was not made with the certificate's key.");
        if (request.CertificateExtensions.Count != 0 || request.OtherRequestAttributes.Count != 1
            || request.OtherRequestAttributes[0].Oid?.Value != ChallengePasswordOid)
            throw new InvalidOperationException("The request carries attributes besides the challenge.");
    }

    private static CX509CertificateRequestPkcs10 NewRequest(RenewableCertificate certificate, byte[] subjectDer, string? pin)
    {
        // Fails with the localized no-private-key error before any provider call is made.
        KeyProviderInfo key = certificate.KeyProvider
            ?? throw new InvalidOperationException(Localizer.L("error.noPrivateKey"));

        // The key is opened through its own provider, never derived from the
        // certificate.
        CX509PrivateKey privateKey = TokenKeys.Open(key, pin);

        // The request is signed with SHA-256, stated explicitly rather than
        // left to the provider's default.
        CX509CertificateRequestPkcs10 request = new();
        // The empty string names no template.
        request.InitializeFromPrivateKey(TokenKeys.Context(key), privateKey, "");

        CObjectId sha256 = new();
        sha256.InitializeFromValue(Sha256Oid);
        request.HashAlgorithm = sha256;

        CX500DistinguishedName subject = new();
        // The DER is decoded through base64 rather than rebuilt from a text name, so the name's
        // bytes and string types stay exactly as given.
        subject.Decode(Convert.ToBase64String(subjectDer), EncodingType.XCN_CRYPT_STRING_BASE64, X500NameFlags.XCN_CERT_NAME_STR_NONE);
        request.Subject = subject;
        return request;
    }
}
