/*
 * Holds the PKCS#11 attributes read back for one key as an immutable record, with each positional
 * parameter re-declared as an init property so it can carry its own doc comment. The six required
 * flags feed Sound. Sound is computed on each access rather than stored, so a with-expression that
 * changes a flag also changes Sound. The trailing parameters default to null, so a caller can
 * leave out attributes the token did not report.
 */
namespace DraleRio.Reinnoire.Core.Online;

/// <summary>
/// What we read back from the HSM about one key right after generating
/// it, or right after we decided to reuse one already there.
///
/// A few attributes are nullable rather than plain values: null means
/// the token did not report the attribute at all, which is not the same
/// as a reported false.
/// </summary>
public sealed record KeyReadBack(
    bool Local,
    bool NeverExtractable,
    bool AlwaysSensitive,
    bool Sensitive,
    bool Extractable,
    bool Token,
    string KeyType,
    int ModulusBits,
    string? CkaId = null,
    bool? Sign = null,
    bool? Decrypt = null,
    bool? Unwrap = null,
    bool? AlwaysAuthenticate = null,
    string? Role = null,
    string? LocatedBy = null)
{
    /// <summary>
    /// This key was generated, rather than found already on the HSM.
    /// </summary>
    public const string Generated = "GENERATED";

    /// <summary>
    /// This key already existed, was reused instead of being overwritten.
    /// </summary>
    public const string Reused = "REUSED";

    /// <summary>
    /// CKA_LOCAL: the key was generated on the token itself.
    /// </summary>
    public bool Local { get; init; } = Local;

    /// <summary>
    /// CKA_NEVER_EXTRACTABLE: the key has never been extractable.
    /// </summary>
    public bool NeverExtractable { get; init; } = NeverExtractable;

    /// <summary>
    /// CKA_ALWAYS_SENSITIVE: the key has always carried CKA_SENSITIVE.
    /// </summary>
    public bool AlwaysSensitive { get; init; } = AlwaysSensitive;

    /// <summary>
    /// CKA_SENSITIVE as read back.
    /// </summary>
    public bool Sensitive { get; init; } = Sensitive;

    /// <summary>
    /// CKA_EXTRACTABLE as read back.
    /// </summary>
    public bool Extractable { get; init; } = Extractable;

    /// <summary>
    /// CKA_TOKEN: whether the key outlives the session.
    /// </summary>
    public bool Token { get; init; } = Token;

    /// <summary>
    /// Kept as a free string with no check here. Sound ignores it, so an unexpected key type is
    /// still sound when the six flags agree.
    /// </summary>
    public string KeyType { get; init; } = KeyType;

    /// <summary>
    /// There is no range check here and Sound never reads it, so even a 512-bit modulus leaves
    /// Sound true.
    /// </summary>
    public int ModulusBits { get; init; } = ModulusBits;

    /// <summary>
    /// It defaults to null and, like every trailing parameter, has no bearing on Sound.
    /// </summary>
    public string? CkaId { get; init; } = CkaId;

    /// <summary>
    /// null when the token did not report CKA_SIGN.
    /// </summary>
    public bool? Sign { get; init; } = Sign;

    /// <summary>
    /// Tri-state like Sign. Sound ignores it, so a key that also permits decryption can still be
    /// sound.
    /// </summary>
    public bool? Decrypt { get; init; } = Decrypt;

    /// <summary>
    /// Read the same way as Decrypt, and also outside Sound.
    /// </summary>
    public bool? Unwrap { get; init; } = Unwrap;

    /// <summary>
    /// CKA_ALWAYS_AUTHENTICATE, null when the token did not report it.
    /// </summary>
    public bool? AlwaysAuthenticate { get; init; } = AlwaysAuthenticate;

    /// <summary>
    /// The role this key serves, kept as a string so that a role written
    /// by another build is reported rather than rejected.
    /// </summary>
    public string? Role { get; init; } = Role;

    /// <summary>
    /// The way we found it on the token.
    /// </summary>
    public string? LocatedBy { get; init; } = LocatedBy;

    /// <summary>
    /// True when the key was generated on the token as a persistent
    /// object and its material has never been able to leave it.
    /// </summary>
    public bool Sound =>
        Local
        && NeverExtractable
        && AlwaysSensitive
        && Sensitive
        && !Extractable
        && Token;
    // AlwaysAuthenticate is deliberately left out of Sound.
}
