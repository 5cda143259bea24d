/*
 * The ways a rekey on the token can fail that the holder is told about, each with its own message.
 */
using DraleRio.Reinnoire.Core.Online;

namespace DraleRio.Reinnoire.Core;

/// <summary>The token refused the holder's PIN: wrong, or blocked.</summary>
public sealed class TokenPinException(TokenPinFailure failure, Exception inner)
    : InvalidOperationException(Localizer.L(failure == TokenPinFailure.Blocked ? "pin.error.blocked" : "pin.error.wrong"), inner)
{
    public TokenPinFailure Failure { get; } = failure;
}

/// <summary>The current certificate's private key is not on the token.</summary>
public sealed class OldKeyMissingException() : InvalidOperationException(Localizer.L("rekey.failed.oldKeyMissing"));

/// <summary>The current key asks for its own login before every signature.</summary>
public sealed class OldKeyContextLoginException() : InvalidOperationException(Localizer.L("rekey.failed.oldKeyContextLogin"));

/// <summary>The token placed the new key elsewhere than asked.</summary>
public sealed class RekeyPlacementException() : InvalidOperationException(Localizer.L("rekey.failed.placement"));

/// <summary>The token did not confirm that the new key was made inside it and cannot leave it.</summary>
public sealed class UnsoundKeyException(KeyReadBack readBack) : InvalidOperationException(Localizer.L("rekey.failed.unsound"))
{
    public KeyReadBack ReadBack { get; } = readBack;
}

/// <summary>The token has no room for another key.</summary>
public sealed class TokenFullException(Exception inner) : InvalidOperationException(Localizer.L("rekey.failed.tokenFull"), inner);
