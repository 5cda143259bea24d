/*
 * Immutable records for one PIN recovery: a case with its session, state and contacts, the PIN
 * rules, and a view that combines state, contacts, the channels sent and verified, any failure
 * reason and the policy.
 */
using System.Security.Cryptography;

namespace DraleRio.Reinnoire.Core.Online;

public sealed record RecoveryContact(string Channel, string Masked);

public sealed record RecoveryCase(string Id, string Session, RecoveryState State, IReadOnlyList<RecoveryContact> Contacts);

public sealed record RecoveryPinPolicy(int MinLength, int MaxLength, string Format, bool RejectRepeated);

public sealed record RecoveryView(RecoveryState State, IReadOnlyList<RecoveryContact> Contacts,
    IReadOnlyList<string> SentChannels, IReadOnlyList<string> VerifiedChannels,
    string? FailureReason, RecoveryPinPolicy Policy);

/// <summary>The channels a verification code can be sent over.</summary>
public static class RecoveryChannel
{
    public const string Sms = "SMS";
    public const string Email = "EMAIL";

    /// <summary>
    /// Both channel constants in a fixed order, SMS before email.
    /// </summary>
    public static readonly string[] Order = [Sms, Email];
}
