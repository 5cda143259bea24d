// SKELETON - to be replaced
namespace DraleRio.Reinnoire.Core.Online;
public sealed class OnlineRenewal(IRenewalApi api, IRenewalRequestBuilder builder, ICertificateInstaller installer,
                                  ITokenRekey rekey, IWorkRunner runner, IPinPrompt pinPrompt,
                                  IRenewalOrderMemory? orders = null, IRekeyKeyMemory? keys = null)
{
    public event Action<OnlinePhase>? PhaseChanged;
    public event Action? TokenWorkStarted;
    public event Action? TokenWorkStopped;
    public bool HasSession => throw new NotImplementedException();
    public bool CanChangeBilling => throw new NotImplementedException();
    public bool HasPendingRekey => throw new NotImplementedException();
    public bool HasReadyCertificate => throw new NotImplementedException();
    public bool Resuming => throw new NotImplementedException();
    public bool SigningTwice => throw new NotImplementedException();
    public bool HasOpenOrder(string thumbprint) => throw new NotImplementedException();
    public void Reset() => throw new NotImplementedException();
    public Task<OnlineRenewalResult> StartAsync(RenewableCertificate certificate, DateTime now, IRenewalOptionPicker picker) => throw new NotImplementedException();
    public Task<OnlineRenewalResult?> PollAsync() => throw new NotImplementedException();
    public Task<RenewalActions> GetActionsAsync() => throw new NotImplementedException();
    public Task<OnlineRenewalResult?> ChangeBillingAsync(IRenewalOptionPicker picker) => throw new NotImplementedException();
    public Task<OnlineRenewalResult?> InstallReadyAsync() => throw new NotImplementedException();
    public Task<OnlineRenewalResult?> RekeyAsync() => throw new NotImplementedException();
    public Task<OnlineRenewalResult> RemoveOldCertificateAsync(ReplacedCertificate old) => throw new NotImplementedException();
    public Task<UnusedKeyScan?> FindUnusedKeysAsync(RenewableCertificate certificate) => throw new NotImplementedException();
    public Task<OnlineRenewalResult> RemoveUnusedKeysAsync(RenewableCertificate certificate, UnusedKeyScan scan) => throw new NotImplementedException();
}
