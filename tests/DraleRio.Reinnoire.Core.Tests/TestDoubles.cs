using DraleRio.Reinnoire.Core;
using DraleRio.Reinnoire.Core.Online;
using DraleRio.Reinnoire.Core.UI;

namespace DraleRio.Reinnoire.Core.Tests;

/// <summary>
/// A machine with no token plugged in: the store lists nothing, token work runs inline, and
/// anything that would sign, install or ask for a PIN is a test fault.
/// </summary>
public sealed class NoToken : ICertificateStore, IRenewalRequestBuilder, ICertificateInstaller, IWorkRunner, IPinPrompt
{
    /// <summary>The main view model on this machine, with the parts a test passes in.</summary>
    public static MainViewModel Main(Func<SafeNetHealth>? safeNetHealth = null, ISafeNetInstaller? safeNetInstaller = null,
                                     TokenRecovery? recovery = null, UpdateGate? updateGate = null)
    {
        var none = new NoToken();
        return new MainViewModel(none, none, none, none, none, safeNetHealth: safeNetHealth,
            safeNetInstaller: safeNetInstaller, recovery: recovery, updateGate: updateGate);
    }

    public IReadOnlyList<RenewableCertificate> ListRenewable() => [];
    public Task<T> RunAsync<T>(Func<T> work) => Task.FromResult(work());

    public void Remove(string thumbprint) => throw new NotSupportedException();
    public bool WrapsFileRequests => throw new NotSupportedException();
    public bool RequiresPin(RenewableCertificate certificate) => throw new NotSupportedException();
    public void EnsureTokenKey(RenewableCertificate certificate) => throw new NotSupportedException();
    public string CreateRequest(RenewableCertificate certificate, string? pin = null) => throw new NotSupportedException();
    public byte[] CreateChallengeRequest(RenewableCertificate certificate, byte[] subjectDer, string challenge,
        string? pin = null, bool signed = false) => throw new NotSupportedException();
    public ResponseInfo Inspect(string responseFile) => throw new NotSupportedException();
    public void Install(string responseFile, string? pin = null) => throw new NotSupportedException();
    public void Install(byte[] certificateDer, RenewableCertificate predecessor, string? pin = null) => throw new NotSupportedException();
    public Task<string?> RequestPinAsync(PinRequest request, string? error) => throw new NotSupportedException();
}
