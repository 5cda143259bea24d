using DraleRio.Reinnoire.Core.Online;
using DraleRio.Reinnoire.Core.UI;

namespace DraleRio.Reinnoire.Core;

/// <summary>The renewable certificates of the present token.</summary>
public interface ICertificateStore
{
    IReadOnlyList<RenewableCertificate> ListRenewable();
    void Remove(string thumbprint);
}

/// <summary>Puts an issued certificate on the token and in the store.</summary>
public interface ICertificateInstaller
{
    ResponseInfo Inspect(string responseFile);
    void Install(string responseFile, string? pin = null);
    void Install(byte[] certificateDer, RenewableCertificate predecessor, string? pin = null);
}

/// <summary>Builds renewal requests signed by the certificate's key.</summary>
public interface IRenewalRequestBuilder
{
    bool WrapsFileRequests { get; }
    bool RequiresPin(RenewableCertificate certificate);
    void EnsureTokenKey(RenewableCertificate certificate);
    string CreateRequest(RenewableCertificate certificate, string? pin = null);
    byte[] CreateChallengeRequest(RenewableCertificate certificate, byte[] subjectDer,
        string challenge, string? pin = null, bool signed = false);
}

/// <summary>Runs token work off the caller's thread.</summary>
public interface IWorkRunner
{
    Task<T> RunAsync<T>(Func<T> work);
}

/// <summary>Installs or repairs the SafeNet client.</summary>
public interface ISafeNetInstaller
{
    Task<SafeNetInstallOutcome> InstallAsync(CancellationToken ct = default);
    Task<SafeNetInstallOutcome> RepairAsync(CancellationToken ct = default);
}

/// <summary>Security Officer work on the token.</summary>
public interface ITokenAdmin
{
    TokenAdminInfo? Inspect(byte[] certificateDer);
    SoPinChange ChangeSoPin(string serial, byte[] current, byte[] next);
    TokenAdminResult ConfirmSoPin(string serial, byte[] soPin);
    TokenAdminResult InitUserPin(string serial, byte[] soPin, byte[] newPin);
}

/// <summary>A new key pair on the token, and the clean-up after it.</summary>
public interface ITokenRekey
{
    RekeyRequest CreateRequest(byte[] predecessorDer, Guid enrollmentId,
        RekeyAuthorization authorization, RekeyKeySpec spec, RekeyKeyPlan plan, string pin);
    void InstallCertificate(byte[] predecessorDer, byte[] issuedDer, string pin);
    OldCertificateRemoval RemoveOldCertificate(byte[] predecessorDer, byte[] successorDer, string pin);
    UnusedKeyScan FindUnusedKeys(byte[] certificateDer);
    UnusedKeyRemoval RemoveUnusedKeys(byte[] certificateDer, IReadOnlyList<UnusedKey> confirmed, string pin);
    Pkcs11ModuleInfo DescribeModule();
}

/// <summary>Asks the holder for the token's PIN; null when the holder cancels.</summary>
public interface IPinPrompt
{
    Task<string?> RequestPinAsync(PinRequest request, string? error);
}

/// <summary>Opens a link in the browser; false when it could not.</summary>
public interface ILinkOpener
{
    bool Open(string url);
}

/// <summary>A replaced certificate and its successor, by thumbprint.</summary>
public sealed record OldCertificatePair(string Predecessor, string Successor);

/// <summary>Which old certificates a rekey replaced, so that their removal is offered again.</summary>
public interface IOldCertificateMemory
{
    IReadOnlyList<OldCertificatePair> Pairs { get; }
    void Remember(string predecessor, string successor);
    void Forget(string predecessor);
}
