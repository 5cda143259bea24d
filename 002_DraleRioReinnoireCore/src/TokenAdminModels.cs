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
