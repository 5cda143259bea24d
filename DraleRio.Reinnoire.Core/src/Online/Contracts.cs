/*
 * The service and holder interfaces an online renewal works through. OnlineRenewal first asks
 * IRenewalApi for a challenge, signs its subject and challenge on the token and uploads the
 * request, then follows the enrollment by id and session. IRenewalOptionPicker asks the holder
 * between those calls, and IRenewalOrderMemory keeps orders per thumbprint so that a restart
 * resumes them.
 */
namespace DraleRio.Reinnoire.Core.Online;

/// <summary>The certificate service's renewal endpoints.</summary>
public interface IRenewalApi
{
    /// <summary>
    /// The answer says whether the server already holds an order for the certificate, and whether
    /// it accepts a request wrapped in a signed CMS.
    /// </summary>
    Task<RenewalChallenge> RequestChallengeAsync(byte[] certificateDer, CancellationToken ct = default);
    /// <summary>
    /// Billing and promoCode are sent only for a new order the holder pays for. A refused code or
    /// bill comes back as a RenewalApiException, and its reason reopens the billing form.
    /// </summary>
    Task<RenewalSession> UploadRequestAsync(
        byte[] certificateDer, byte[] csrDer, string? productId = null, bool? declaredDataChanged = null,
        BillingData? billing = null, string? promoCode = null, CancellationToken ct = default);
    Task<RenewalBillingPreview> PreviewBillingAsync(
        byte[] certificateDer, byte[] csrDer, string? productId = null, CancellationToken ct = default);
    Task<PromoQuote> QuotePromoAsync(
        byte[] certificateDer, byte[] csrDer, string productId, string promoCode, CancellationToken ct = default);
    Task<RenewalStatus> GetStatusAsync(string enrollmentId, string session, CancellationToken ct = default);
    Task<byte[]> DownloadCertificateAsync(string enrollmentId, string session, CancellationToken ct = default);
    /// <summary>
    /// The version comes from the last status read; UpdateBillingAsync takes it the same way.
    /// </summary>
    Task<RenewalStatus> AcknowledgeInstallationAsync(
        string enrollmentId, string session, long version, CancellationToken ct = default);
    Task<RenewalActions> GetActionsAsync(string enrollmentId, string session, CancellationToken ct = default);
    Task<RenewalBilling> GetBillingAsync(string enrollmentId, string session, CancellationToken ct = default);
    Task<RenewalStatus> UpdateBillingAsync(
        string enrollmentId, string session, long version, BillingData billing, CancellationToken ct = default);
    Task<RekeyAuthorization> AuthorizeRekeyAsync(string enrollmentId, string session, CancellationToken ct = default);
    /// <summary>
    /// oldKeySignature carries the rekey request's continuity proof. A request the server never
    /// answered is sent again unchanged, without asking the PIN.
    /// </summary>
    Task<RenewalStatus> UploadRekeyRequestAsync(
        string enrollmentId, string session, byte[] csrDer, KeyReadBack readBack,
        ApplicationInfo application, byte[] oldKeySignature, CancellationToken ct = default);
}

/// <summary>The certificate service's token-recovery endpoints.</summary>
public interface IRecoveryApi
{
    Task<RecoveryCase> StartRecoveryAsync(byte[] certificateDer, CancellationToken ct = default);
    Task<RecoveryView> GetRecoveryAsync(string id, string session, CancellationToken ct = default);
    Task SendRecoveryCodeAsync(string id, string session, string channel, CancellationToken ct = default);
    Task VerifyRecoveryCodeAsync(string id, string session, string channel, string code, CancellationToken ct = default);
    Task<RecoveryLease> LeaseAdminPinAsync(string id, string session, CancellationToken ct = default);
    Task ReportLeaseAsync(string id, string session, string leaseId, string outcome,
        string? authenticatedWith, CancellationToken ct = default);
    Task CompleteRecoveryAsync(string id, string session, string outcome, string? reason, CancellationToken ct = default);
}

/// <summary>Which certificates have an order placed, and whose billing was confirmed.</summary>
public interface IRenewalOrderMemory
{
    bool HasOrder(string thumbprint);
    /// <summary>
    /// Called when an order is placed or the server reports one. Forget runs after installation, or
    /// when the server no longer holds the order.
    /// </summary>
    void Remember(string thumbprint);
    void Forget(string thumbprint);
    bool BillingConfirmed(string thumbprint);
    /// <summary>
    /// Once billing is confirmed, the bill is not asked again after a later upload.
    /// </summary>
    void ConfirmBilling(string thumbprint);
}

/// <summary>The questions an online renewal asks the holder.</summary>
public interface IRenewalOptionPicker
{
    void ShowExpiredCertificate(DateTimeOffset notAfter, DateTimeOffset? renewableUntil);
    /// <summary>
    /// Null means the holder cancelled; AskDataChangedAsync also returns null on cancel.
    /// </summary>
    Task<RenewalOption?> ChooseAsync(IReadOnlyList<RenewalOption> options, bool offeredAgain);
    void ShowExistingOrder(ExistingRenewalOrder order);
    Task<bool?> AskDataChangedAsync(string? holderName);
    /// <summary>
    /// A null answer cancels; an answer without Changed data keeps the bill as it was.
    /// </summary>
    Task<BillingAnswer> ReviewBillingAsync(BillingPrompt prompt);
    void ShowBilling(BillingData? billing, bool locked, bool paid);
}
