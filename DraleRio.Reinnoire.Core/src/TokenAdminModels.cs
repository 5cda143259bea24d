namespace DraleRio.Reinnoire.Core;

/// <summary>
/// What the selected token reports about itself: its serial, the PIN length limits and the
/// recorded risk of a Security Officer attempt.
/// </summary>
public sealed record TokenAdminInfo(
    string Serial,
    int MinPinLength,
    int MaxPinLength,
    SoRetryRisk SoRisk);

/// <summary>
/// The outcome of a Security Officer PIN change, and whether the session is logged in afterwards.
/// </summary>
public sealed record SoPinChange(TokenAdminResult Result, bool LoggedIn);

/// <summary>What a response file holds: the issued certificate's name, and whether installing it needs the PIN.</summary>
public sealed record ResponseInfo(string CertificateName, bool RequiresPin);

/// <summary>
/// The new key's request from the token, with its read-back, where it sits, whether an earlier
/// pair was reused, the old key's continuity signature and the earlier ids left on the token.
/// </summary>
public sealed record RekeyRequest(byte[] Csr, Online.KeyReadBack ReadBack, string KeyLabel, byte[] KeyId,
    bool ReusedPair, byte[] ContinuityProof, IReadOnlyList<byte[]> Unresolved);

/// <summary>The key ids an earlier try left, whether one may be reused, and where a new id is remembered.</summary>
public sealed record RekeyKeyPlan(bool ReuseEarlier, IReadOnlyList<byte[]> Earlier, Action<byte[]> Remember);
