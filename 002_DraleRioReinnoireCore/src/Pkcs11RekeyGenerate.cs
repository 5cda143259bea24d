// SKELETON - to be replaced
using Net.Pkcs11Interop.HighLevelAPI;
using DraleRio.Reinnoire.Core.Online;
namespace DraleRio.Reinnoire.Core;
public sealed partial class Pkcs11Rekey
{
    private static (IObjectHandle Public, IObjectHandle Private) Generate(ISession session, string label, RekeyKeySpec spec, PlacementPolicy policy, Action<byte[]> remember) => throw new NotImplementedException();
}
public sealed partial class CertificateInstaller
{
    private void InstallDirect(byte[] certificateDer, KeyProviderInfo? provider, string? pin) => throw new NotImplementedException();
}
public static class TokenCertificate
{
    public static byte[]? TryRead(KeyProviderInfo key) => throw new NotImplementedException();
}
public sealed partial class RenewalRequestBuilder
{
    private static T WithPin<T>(RenewableCertificate certificate, string? pin, Func<string?, T> work) => throw new NotImplementedException();
}
