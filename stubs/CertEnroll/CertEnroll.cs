// SKELETON - to be replaced
namespace CERTENROLLLib;
public enum EncodingType { XCN_CRYPT_STRING_BASE64, XCN_CRYPT_STRING_BASE64REQUESTHEADER }
public enum X500NameFlags { XCN_CERT_NAME_STR_NONE }
public enum X509CertificateEnrollmentContext { ContextUser }
public enum InstallResponseRestrictionFlags { AllowUntrustedCertificate }
public class CObjectId { public void InitializeFromValue(string v) => throw new NotImplementedException(); }
public class CObjectIds : List<CObjectId> { }
public class CX509Attribute { public void Initialize(CObjectId o, EncodingType e, string v) => throw new NotImplementedException(); }
public class CX509Attributes : List<CX509Attribute> { }
public class CCryptAttribute { public void InitializeFromValues(CX509Attributes a) => throw new NotImplementedException(); }
public class CCryptAttributes : List<CCryptAttribute> { }
public class CX500DistinguishedName { public void Decode(string s, EncodingType e, X500NameFlags f) => throw new NotImplementedException(); }
public class CX509PrivateKey { }
public class CX509CertificateRequestPkcs10
{
    public CObjectIds SuppressOids { get; } = new();
    public bool SuppressDefaults { get; set; }
    public CCryptAttributes CryptAttributes { get; } = new();
    public CObjectId? HashAlgorithm { get; set; }
    public CX500DistinguishedName? Subject { get; set; }
    public void InitializeFromPrivateKey(X509CertificateEnrollmentContext c, CX509PrivateKey k, string t) => throw new NotImplementedException();
}
public class CX509Enrollment
{
    public void InitializeFromRequest(CX509CertificateRequestPkcs10 r) => throw new NotImplementedException();
    public string CreateRequest(EncodingType e) => throw new NotImplementedException();
    public void Initialize(X509CertificateEnrollmentContext c) => throw new NotImplementedException();
    public void InstallResponse(InstallResponseRestrictionFlags f, string r, EncodingType e, string p) => throw new NotImplementedException();
}
