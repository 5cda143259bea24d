/*
 * The holder's key on the token, reached through the token's PKCS#11 module. A certificate's key
 * is named by the module (ProviderName) and by the token's serial and the key's CKA_ID
 * (ContainerName); TokenKeys logs in with the PIN and hands the key out as an RSA whose private
 * operations are C_Sign calls on the token, so no key ever leaves it.
 */
using System.Diagnostics;
using System.Formats.Asn1;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CERTENROLLLib;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.HighLevelAPI.Factories;

namespace DraleRio.Reinnoire.Core;

/// <summary>Where a certificate's private key lives: the token module, and "serial/CKA_ID" on it.</summary>
public sealed record KeyProviderInfo(string ProviderName, string ContainerName, bool IsCng)
{
    /// <summary>The key of a present token that carries the certificate's key, or null.</summary>
    public static KeyProviderInfo? TryRead(X509Certificate2 certificate)
    {
        try
        {
            return Pkcs11Module.FirstToken((serial, session) =>
                Pkcs11Module.KeyId(session, certificate.RawData) is { } id
                    ? new KeyProviderInfo(Pkcs11Module.ProviderName, serial + "/" + Convert.ToHexString(id), false)
                    : null);
        }
        catch (Exception ex)
        {
            AppLog.Error("Couldn't ask the token module for the certificate's key", ex);
            return null;
        }
    }
}

public static class TokenKey
{
    public static bool IsHardwareProvider(string providerName, bool isCng) =>
        !isCng && providerName.StartsWith("PKCS#11 ", StringComparison.Ordinal);

    /// <summary>Every "serial/CKA_ID" of the present tokens' public keys and certificates.</summary>
    public static IReadOnlySet<string>? PresentContainers(string providerName, bool isCng)
    {
        if (isCng || providerName != Pkcs11Module.ProviderName)
            return null;
        var containers = new HashSet<string>(StringComparer.Ordinal);
        Pkcs11Module.FirstToken<string>((serial, session) =>
        {
            foreach (var handle in session.FindAllObjects(new List<IObjectAttribute>()))
                if (session.GetAttributeValue(handle, new List<CKA> { CKA.CKA_ID })[0] is { CannotBeRead: false } id)
                    containers.Add(serial + "/" + Convert.ToHexString(id.GetValueAsByteArray()));
            return null;
        });
        return containers;
    }

    public static bool IsPresent(KeyProviderInfo key) =>
        PresentContainers(key.ProviderName, key.IsCng)?.Contains(key.ContainerName) == true;
}

public static class TokenKeys
{
    public static T WithRsa<T>(KeyProviderInfo key, string? pin, Func<RSA, T> work)
    {
        using var rsa = new TokenRsa(key, pin);
        return work(rsa);
    }

    public static CX509PrivateKey Open(KeyProviderInfo key, string? pin) => new(new TokenRsa(key, pin));

    public static X509CertificateEnrollmentContext Context(KeyProviderInfo key) => X509CertificateEnrollmentContext.ContextUser;

    /// <summary>
    /// Runs work in a session of the key's token, logged in with the PIN when one is given, on the
    /// key's private object. A wrong or blocked PIN becomes a TokenPinException.
    /// </summary>
    internal static T OnKey<T>(KeyProviderInfo key, string? pin, Func<ISession, IObjectHandle, T> work)
    {
        var parts = key.ContainerName.Split('/');
        try
        {
            using var library = Pkcs11Module.Load();
            var slot = library.GetSlotList(SlotsType.WithTokenPresent)
                .FirstOrDefault(s => s.GetTokenInfo().SerialNumber?.Trim() == parts[0])
                ?? throw new InvalidOperationException(Localizer.L("recovery.noToken"));
            using var session = slot.OpenSession(SessionType.ReadWrite);
            if (pin is not null)
                Pkcs11Rekey.LoginWithPin(() => session.Login(CKU.CKU_USER, pin), session.Logout);
            try
            {
                var attributes = session.Factories.ObjectAttributeFactory;
                var handle = session.FindAllObjects(new List<IObjectAttribute>
                {
                    attributes.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                    attributes.Create(CKA.CKA_ID, Convert.FromHexString(parts[1]))
                }).FirstOrDefault() ?? throw new InvalidOperationException(Localizer.L("error.noPrivateKey"));
                return work(session, handle);
            }
            finally
            {
                if (pin is not null)
                    session.Logout();
            }
        }
        catch (Pkcs11Exception ex) when (Pkcs11Rekey.ToPinFailure(ex.RV) is { } failure)
        {
            throw new TokenPinException(failure, ex);
        }
    }

    /// <summary>An RSA key whose private half stays on the token: signing is a C_Sign there.</summary>
    private sealed class TokenRsa : RSA
    {
        private readonly KeyProviderInfo _key;
        private readonly string? _pin;
        private readonly RSAParameters _public;

        public TokenRsa(KeyProviderInfo key, string? pin)
        {
            _key = key;
            _pin = pin;
            // Logging in here already tells a wrong PIN before anything is built.
            _public = OnKey(key, pin, (session, handle) =>
            {
                var values = session.GetAttributeValue(handle, new List<CKA> { CKA.CKA_MODULUS, CKA.CKA_PUBLIC_EXPONENT });
                return new RSAParameters { Modulus = values[0].GetValueAsByteArray(), Exponent = values[1].GetValueAsByteArray() };
            });
            KeySizeValue = _public.Modulus!.Length * 8;
            LegalKeySizesValue = [new KeySizes(KeySizeValue, KeySizeValue, 0)];
        }

        public override RSAParameters ExportParameters(bool includePrivateParameters) =>
            includePrivateParameters ? throw new CryptographicException("The private key does not leave the token.") : _public;

        public override void ImportParameters(RSAParameters parameters) => throw new NotSupportedException();

        public override byte[] SignHash(byte[] hash, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
        {
            if (padding != RSASignaturePadding.Pkcs1)
                throw new CryptographicException("Only PKCS#1 v1.5 signatures are made on the token.");
            // CKM_RSA_PKCS pads what it is given, so the hash goes in as a DigestInfo.
            var digestInfo = new AsnWriter(AsnEncodingRules.DER);
            using (digestInfo.PushSequence())
            {
                using (digestInfo.PushSequence())
                {
                    digestInfo.WriteObjectIdentifier(CryptoConfig.MapNameToOID(hashAlgorithm.Name!)!);
                    digestInfo.WriteNull();
                }
                digestInfo.WriteOctetString(hash);
            }
            var data = digestInfo.Encode();
            return OnKey(_key, _pin, (session, handle) =>
                session.Sign(session.Factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS), handle, data));
        }
    }
}

/// <summary>
/// The token's PKCS#11 module: the SafeNet client's eTPKCS11.dll, or the module file that
/// REINNOIRE_PKCS11_MODULE names (for example libsofthsm2.so).
/// </summary>
public static class Pkcs11Module
{
    // Pkcs11Interop asks for "libdl", which glibc 2.34 and later ship only as libdl.so.2.
    [ModuleInitializer]
    internal static void FindLibdl() => NativeLibrary.SetDllImportResolver(typeof(IPkcs11Library).Assembly,
        (name, _, _) => name == "libdl" && NativeLibrary.TryLoad("libdl.so.2", out var handle) ? handle : IntPtr.Zero);

    public static string FilePath =>
        Environment.GetEnvironmentVariable("REINNOIRE_PKCS11_MODULE") is { Length: > 0 } path ? path
            : Path.Combine(Environment.SystemDirectory, "eTPKCS11.dll");

    /// <summary>The provider name of keys reached through this module.</summary>
    public static string ProviderName => "PKCS#11 " + Path.GetFileName(FilePath);

    public static IPkcs11Library Load()
    {
        var factories = new Pkcs11InteropFactories();
        return factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, FilePath, AppType.MultiThreaded);
    }

    public static Online.Pkcs11ModuleInfo Describe()
    {
        var path = FilePath;
        var version = FileVersionInfo.GetVersionInfo(path);
        return new Online.Pkcs11ModuleInfo(Path.GetFileName(path), version.FileVersion,
            Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant(), version.CompanyName);
    }

    public static bool Carries(ISession session, byte[] certificateDer) => KeyId(session, certificateDer) is not null;

    /// <summary>
    /// The CKA_ID of the token's public key with the certificate's modulus, else of the
    /// certificate object itself; null when the token holds neither.
    /// </summary>
    internal static byte[]? KeyId(ISession session, byte[] certificateDer)
    {
        var attributes = session.Factories.ObjectAttributeFactory;
        using var certificate = X509CertificateLoader.LoadCertificate(certificateDer);
        using var rsa = certificate.GetRSAPublicKey();
        var match = (rsa is null ? null : session.FindAllObjects(new List<IObjectAttribute>
            {
                attributes.Create(CKA.CKA_CLASS, CKO.CKO_PUBLIC_KEY),
                attributes.Create(CKA.CKA_MODULUS, rsa.ExportParameters(false).Modulus!)
            }).FirstOrDefault())
            ?? session.FindAllObjects(new List<IObjectAttribute>
            {
                attributes.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                attributes.Create(CKA.CKA_VALUE, certificateDer)
            }).FirstOrDefault();
        return match is null ? null
            : session.GetAttributeValue(match, new List<CKA> { CKA.CKA_ID })[0].GetValueAsByteArray() ?? [];
    }

    /// <summary>The first answer an initialized present token's read-only session gives, with the token's serial.</summary>
    internal static T? FirstToken<T>(Func<string, ISession, T?> probe) where T : class
    {
        using var library = Load();
        // A token that was never initialized holds nothing and opens no session.
        foreach (var slot in library.GetSlotList(SlotsType.WithTokenPresent).Where(s => s.GetTokenInfo().TokenFlags.TokenInitialized))
        {
            using var session = slot.OpenSession(SessionType.ReadOnly);
            if (probe(slot.GetTokenInfo().SerialNumber?.Trim() ?? "", session) is { } found)
                return found;
        }
        return null;
    }
}
