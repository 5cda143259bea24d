/*
 * Stands in for Windows' certificate-enrollment COM library (CERTENROLLLib, CertEnroll.dll), with
 * only the members the program calls. A request is a PKCS#10 built by .NET's CertificateRequest and
 * signed by the private key handed in: where Windows opens the key through its provider, the
 * program hands in the token's key as an RSA that signs on the token through PKCS#11.
 * InstallResponse puts an issued certificate onto the token that holds its key (found through the
 * PKCS#11 module that REINNOIRE_PKCS11_MODULE names) and into the user's MY store; with no such
 * key it fails as CertEnroll does without a pending request (CRYPT_E_NOT_FOUND).
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.HighLevelAPI.Factories;

namespace CERTENROLLLib;

public enum EncodingType { XCN_CRYPT_STRING_BASE64, XCN_CRYPT_STRING_BASE64REQUESTHEADER }
public enum X500NameFlags { XCN_CERT_NAME_STR_NONE }
public enum X509CertificateEnrollmentContext { ContextUser = 1 }
public enum InstallResponseRestrictionFlags { AllowUntrustedCertificate = 4 }

public class CObjectId
{
    public string Value { get; private set; } = "";
    public void InitializeFromValue(string v) => Value = v;
}
public class CObjectIds : List<CObjectId> { }

public class CX509Attribute
{
    internal AsnEncodedData? Data { get; private set; }
    public void Initialize(CObjectId o, EncodingType e, string v) => Data = new AsnEncodedData(o.Value, Convert.FromBase64String(v));
}
public class CX509Attributes : List<CX509Attribute> { }

public class CCryptAttribute
{
    internal CX509Attributes Values { get; private set; } = new();
    public void InitializeFromValues(CX509Attributes a) => Values = a;
}
public class CCryptAttributes : List<CCryptAttribute> { }

public class CX500DistinguishedName
{
    internal byte[] EncodedName { get; private set; } = [];
    public void Decode(string s, EncodingType e, X500NameFlags f) => EncodedName = Convert.FromBase64String(s);
}

/// <summary>An existing private key, opened by the program and handed in as the RSA that signs with it.</summary>
public class CX509PrivateKey(RSA key)
{
    internal RSA Key { get; } = key;
}

public class CX509CertificateRequestPkcs10
{
    private const string SubjectKeyIdentifierOid = "2.5.29.14";
    private const string KeyUsageOid = "2.5.29.15";

    public CObjectIds SuppressOids { get; } = new();
    public bool SuppressDefaults { get; set; }
    public CCryptAttributes CryptAttributes { get; } = new();
    public CObjectId? HashAlgorithm { get; set; }
    public CX500DistinguishedName? Subject { get; set; }
    private CX509PrivateKey? _key;

    public void InitializeFromPrivateKey(X509CertificateEnrollmentContext c, CX509PrivateKey k, string t) => _key = k;

    /// <summary>The signed request: the subject, the key, CertEnroll's default extensions unless suppressed, and the attributes.</summary>
    internal byte[] Encode()
    {
        var key = _key?.Key ?? throw new InvalidOperationException("The request has no private key.");
        var request = new CertificateRequest(new X500DistinguishedName(Subject?.EncodedName ?? []), key,
            HashAlgorithmName.FromOid(HashAlgorithm?.Value ?? "2.16.840.1.101.3.4.2.1"), RSASignaturePadding.Pkcs1);
        var defaults = SuppressDefaults ? [] : new X509Extension[]
        {
            new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true),
            new X509SubjectKeyIdentifierExtension(request.PublicKey, false)
        };
        foreach (var extension in defaults.Where(x => SuppressOids.All(o => o.Value != x.Oid!.Value)))
            request.CertificateExtensions.Add(extension);
        foreach (var attribute in CryptAttributes.SelectMany(a => a.Values))
            request.OtherRequestAttributes.Add(attribute.Data!);
        return request.CreateSigningRequest();
    }
}

public class CX509Enrollment
{
    // CRYPT_E_NOT_FOUND: no pending request or key for the response.
    private const int CRYPT_E_NOT_FOUND = unchecked((int)0x80092004);
    private CX509CertificateRequestPkcs10? _request;

    public void InitializeFromRequest(CX509CertificateRequestPkcs10 r) => _request = r;

    public string CreateRequest(EncodingType e)
    {
        var der = (_request ?? throw new InvalidOperationException("No request to create.")).Encode();
        return e == EncodingType.XCN_CRYPT_STRING_BASE64REQUESTHEADER
            ? PemEncoding.WriteString("NEW CERTIFICATE REQUEST", der) + "\r\n"
            : Convert.ToBase64String(der, Base64FormattingOptions.InsertLineBreaks) + "\r\n";
    }

    public void Initialize(X509CertificateEnrollmentContext c) { }

    public void InstallResponse(InstallResponseRestrictionFlags f, string r, EncodingType e, string p)
    {
        var issued = new X509Certificate2Collection();
        issued.Import(Convert.FromBase64String(r));
        var installed = issued.Where(PutOnToken).ToList();
        if (installed.Count == 0)
            throw new COMException("No key on the token matches the response.", CRYPT_E_NOT_FOUND);
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        installed.ForEach(store.Add);
    }

    /// <summary>Creates the certificate as a public object on the token whose public key has its modulus, with that key's CKA_ID.</summary>
    private static bool PutOnToken(X509Certificate2 certificate)
    {
        using var rsa = certificate.GetRSAPublicKey();
        if (rsa is null)
            return false;
        var factories = new Pkcs11InteropFactories();
        using var library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories,
            Environment.GetEnvironmentVariable("REINNOIRE_PKCS11_MODULE") is { Length: > 0 } module ? module
                : Path.Combine(Environment.SystemDirectory, "eTPKCS11.dll"), AppType.MultiThreaded);
        foreach (var slot in library.GetSlotList(SlotsType.WithTokenPresent).Where(s => s.GetTokenInfo().TokenFlags.TokenInitialized))
        {
            using var session = slot.OpenSession(SessionType.ReadWrite);
            var a = session.Factories.ObjectAttributeFactory;
            var key = session.FindAllObjects([a.Create(CKA.CKA_CLASS, CKO.CKO_PUBLIC_KEY), a.Create(CKA.CKA_MODULUS, rsa.ExportParameters(false).Modulus!)]).FirstOrDefault();
            if (key is null)
                continue;
            var id = session.GetAttributeValue(key, [CKA.CKA_ID])[0].GetValueAsByteArray() ?? [];
            session.CreateObject([a.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE), a.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509),
                a.Create(CKA.CKA_TOKEN, true), a.Create(CKA.CKA_PRIVATE, false), a.Create(CKA.CKA_ID, id),
                a.Create(CKA.CKA_SUBJECT, certificate.SubjectName.RawData), a.Create(CKA.CKA_VALUE, certificate.RawData)]);
            return true;
        }
        return false;
    }
}
