/*
 * Thrown by RenewalRequestBuilder.EnsureTokenKey when a token key is required and the key's
 * provider is not a hardware one.
 */
namespace DraleRio.Reinnoire.Core;

/// <summary>
/// Raised when the certificate's private key is not held on a hardware token.
/// </summary>
public sealed class TokenKeyRequiredException : InvalidOperationException
{
    public TokenKeyRequiredException()
        : base(Localizer.L("error.notOnToken"))
    {
    }
}
