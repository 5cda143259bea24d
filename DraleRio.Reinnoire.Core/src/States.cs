namespace DraleRio.Reinnoire.Core;

/// <summary>How close a certificate is to its end date.</summary>
public enum ExpiryState { Valid, ExpiringSoon, Expired }

/// <summary>The languages the program speaks.</summary>
public enum AppLanguage { English, Romanian }

/// <summary>What the SafeNet client's check found.</summary>
public enum SafeNetHealth { Ok, Missing, Damaged, ProviderFailed }

/// <summary>How an install or repair of the SafeNet client ended.</summary>
public enum SafeNetInstallOutcome { Installed, RebootRequired, Cancelled, Busy, Failed }

/// <summary>The token's answer to a Security Officer operation.</summary>
public enum TokenAdminResult { Done, PinIncorrect, PinLocked, PinRejected, TechnicalFailure }

/// <summary>The recorded risk of another Security Officer login, from the token's SO PIN flags.</summary>
public enum SoRetryRisk { Normal, Low, Final, Locked }

/// <summary>Why the token refused the holder's PIN.</summary>
public enum TokenPinFailure { WrongPin, Blocked }

/// <summary>What became of the replaced certificate's key.</summary>
public enum OldKeyOutcome { Removed, Kept, StillUsed, NotFound }

/// <summary>Where a new key goes: as the old key was placed, or always as a signature key.</summary>
public enum RekeyPlacement { LikeOldKey, Signature }
