// SKELETON - to be replaced
using CERTENROLLLib;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
namespace DraleRio.Reinnoire.Core;
public sealed record KeyProviderInfo(string ProviderName, string ContainerName, bool IsCng)
{
    public static KeyProviderInfo? TryRead(X509Certificate2 certificate) => throw new NotImplementedException();
}
public static class TokenKey
{
    public static bool IsHardwareProvider(string providerName, bool isCng) => throw new NotImplementedException();
    public static IReadOnlySet<string>? PresentContainers(string providerName, bool isCng) => throw new NotImplementedException();
    public static bool IsPresent(KeyProviderInfo key) => throw new NotImplementedException();
}
public static class TokenKeys
{
    public static T WithRsa<T>(KeyProviderInfo key, string? pin, Func<RSA, T> work) => throw new NotImplementedException();
    public static CX509PrivateKey Open(KeyProviderInfo key, string? pin) => throw new NotImplementedException();
    public static X509CertificateEnrollmentContext Context(KeyProviderInfo key) => throw new NotImplementedException();
}
public static class Pkcs11Module
{
    public static Net.Pkcs11Interop.HighLevelAPI.IPkcs11Library Load() => throw new NotImplementedException();
    public static Online.Pkcs11ModuleInfo Describe() => throw new NotImplementedException();
    public static bool Carries(Net.Pkcs11Interop.HighLevelAPI.ISession session, byte[] certificateDer) => throw new NotImplementedException();
}
