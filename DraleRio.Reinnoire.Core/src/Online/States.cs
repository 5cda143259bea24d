namespace DraleRio.Reinnoire.Core.Online;

/// <summary>Where an online renewal stands, for the progress shown.</summary>
public enum OnlinePhase
{
    CheckingToken, Contacting, Signing, Sending, ChoosingPeriod, ConfirmingData, ConfirmingBilling,
    Authorizing, GeneratingKey, Downloading, Installing, Acknowledging, RemovingOld, RemovingUnused,
}

/// <summary>The kind of work the animation shows while it runs.</summary>
public enum WorkKind { Server, Signing, GeneratingKey, Installing, RemovingOld, RemovingUnused }

/// <summary>A renewal's stage as the service reports it.</summary>
public enum RenewalStage
{
    Unknown, AwaitingIdentification, AwaitingReview, AwaitingApproval, AwaitingPayment, SubmittedAwaitingPayment,
    AwaitingRekey, KeyGenerationNeeded, AwaitingCsr, AwaitingIssuance, Processing, AwaitingDelivery,
    CertificateReady, Installed, OperatorRequired, Closed, Completed, Abandoned, Cancelled, Failed,
}

/// <summary>Who pays a renewal.</summary>
public enum RenewalPayer { Unknown, Holder, Organization, Sicap, None, Portal }

/// <summary>Where a recovery case stands.</summary>
public enum RecoveryState { Unknown, AwaitingCodes, Identified, AdminPinLeased, Completed, Failed, Expired }

/// <summary>The service call that failed, for messages and logs.</summary>
public enum RenewalApiStep
{
    AppToken, Challenge, Upload, BillingPreview, PromoQuote, Status, Certificate, Acknowledge, Actions, Billing,
    RekeyAuthorization, RekeyUpload, RecoveryStart, RecoveryStatus, RecoveryCode, RecoveryVerification,
    RecoveryLease, RecoveryLeaseResult, RecoveryCompletion,
}
