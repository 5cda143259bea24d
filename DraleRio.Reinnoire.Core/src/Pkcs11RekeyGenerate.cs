/*
 * The token ends of rekeying and installing: a new pair is one generation, an issued certificate
 * goes onto its key on the token and into the user's MY store, and the token's own certificate for
 * a key is read back by the key's CKA_ID.
 */
using System.Security.Cryptography.X509Certificates;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using DraleRio.Reinnoire.Core.Online;

namespace DraleRio.Reinnoire.Core;

public sealed partial class Pkcs11Rekey
{
    private static (IObjectHandle Public, IObjectHandle Private) Generate(ISession session, string label, RekeyKeySpec spec, PlacementPolicy policy, Action<byte[]> remember) =>
        GenerateOnce(session, label, spec, policy, remember);

    /// <summary>Puts the certificate on the token as an object linked to its key pair.</summary>
    internal static void Install(ISession session, byte[] certificateDer)
    {
        using var certificate = X509CertificateLoader.LoadCertificate(certificateDer);
        Install(session, certificate, certificateDer, ModulusAndExponent(certificate));
    }

    /// <summary>Adds the certificate to the user's MY store, beside its copy on the token.</summary>
    internal static void AddToStore(byte[] certificateDer)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(X509CertificateLoader.LoadCertificate(certificateDer));
    }
}

public sealed partial class CertificateInstaller
{
    private void InstallDirect(byte[] certificateDer, KeyProviderInfo? provider, string? pin)
    {
        var key = provider ?? throw new InvalidOperationException(Localizer.L("error.noPrivateKey"));
        TokenKeys.OnKey(key, pin, (session, _) => { Pkcs11Rekey.Install(session, certificateDer); return true; });
        Pkcs11Rekey.AddToStore(certificateDer);
        AppLog.Info($"Installed the certificate on '{key.ProviderName}' and in the store");
    }
}

public static class TokenCertificate
{
    /// <summary>The newest certificate on the token with the key's CKA_ID; null when there is none.</summary>
    public static byte[]? TryRead(KeyProviderInfo key)
    {
        if (!TokenKey.IsHardwareProvider(key.ProviderName, key.IsCng))
            return null;
        var parts = key.ContainerName.Split('/');
        return Pkcs11Module.FirstToken((serial, session) =>
        {
            if (serial != parts[0])
                return null;
            var attributes = session.Factories.ObjectAttributeFactory;
            return session.FindAllObjects(new List<IObjectAttribute>
                {
                    attributes.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                    attributes.Create(CKA.CKA_ID, Convert.FromHexString(parts[1]))
                })
                .Select(handle => session.GetAttributeValue(handle, new List<CKA> { CKA.CKA_VALUE })[0].GetValueAsByteArray())
                .MaxBy(der => X509CertificateLoader.LoadCertificate(der).NotBefore);
        });
    }
}

public sealed partial class RenewalRequestBuilder
{
    // The PIN goes with the key itself (TokenKeys logs in with it); a wrong one comes back as a
    // TokenPinException, which PinGate asks again for.
    private static T WithPin<T>(RenewableCertificate certificate, string? pin, Func<string?, T> work) =>
        BuildOrExplain(work, pin);
}
