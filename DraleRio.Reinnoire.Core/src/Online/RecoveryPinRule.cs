/*
 * Builds the PIN rule for one classification and tests a candidate PIN against it. Combine takes
 * the larger of the two minimums and the smaller nonzero maximum, so policy 6..0 with token 4..16
 * gives 6..16. Repeat rejection comes from the policy alone. Refusal checks length, allowed bytes,
 * repetition and then character classes, returning the first localized message or null.
 */
using System;
using System.Linq;

namespace DraleRio.Reinnoire.Core.Online;

/// <summary>
/// Lawful user-PIN constraints in force for one classification, gathered
/// before the first PIN prompt. Together they let the manager show a usable
/// entry box and reject a new PIN the token would refuse anyway.
/// </summary>
public sealed record RecoveryPinRule(int MinLength, int MaxLength, bool RejectRepeated)
{
    /// <summary>
    /// Fails SAFE toward the issuer-registered policy: nothing is known
    /// about THIS token's limits until login, so the policy's
    /// lower bound constrains a new PIN now. The smallest declared maximum
    /// applies; an undeclared one (zero) is ignored.
    /// </summary>
    public static RecoveryPinRule Combine(RecoveryPinPolicy? policy,
        TokenAdminInfo token) => new(
        Math.Max(policy?.MinLength ?? 0, token.MinPinLength),
        new[] { policy?.MaxLength ?? 0, token.MaxPinLength }
            .Where(m => m > 0).ToList() is { Count: > 0 } maxima ? maxima.Min() : 0,
        policy?.RejectRepeated ?? false);

    /// <returns>
    /// Why the PIN cannot serve, or null when the declared rule reads it
    /// fine. The token remains the authority: anything this misses, login
    /// still refuses.
    /// </returns>
    public string? Refusal(ReadOnlySpan<byte> pin)
    {
        // An empty PIN is refused even when MinLength is zero, and the message then names a
        // minimum of 1.
        if (pin.Length == 0 || pin.Length < MinLength)
            return Localizer.L("recovery.pin.tooShort", Math.Max(MinLength, 1));
        // A MaxLength of zero means no upper bound was declared.
        if (MaxLength > 0 && pin.Length > MaxLength)
            return Localizer.L("recovery.pin.tooLong", MaxLength);

        var upper = false; var lower = false; var digit = false; var symbol = false;
        foreach (var b in pin)
        {
            // Only printable ASCII from '!' to '~' passes, so space, control and non-ASCII bytes
            // are refused.
            if (b is < 0x21 or > 0x7E)
                return Localizer.L("recovery.pin.characters");
            if (b is >= (byte)'A' and <= (byte)'Z') upper = true;
            else if (b is >= (byte)'a' and <= (byte)'z') lower = true;
            else if (b is >= (byte)'0' and <= (byte)'9') digit = true;
            else symbol = true;
        }

        // IndexOfAnyExcept returns -1 only when every byte equals the first, and pin[0] exists
        // because an empty PIN has already returned.
        if (RejectRepeated && pin.IndexOfAnyExcept(pin[0]) < 0)
            return Localizer.L("recovery.pin.repeated");

        return upper && lower && digit && symbol ? null : Localizer.L("recovery.pin.classes");
    }
}
