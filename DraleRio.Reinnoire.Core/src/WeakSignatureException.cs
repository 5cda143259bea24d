/*
 * RenewalRequestBuilder throws this, keeping the provider's exception as the inner one, when
 * signing a request or its CMS wrapper fails with NTE_BAD_ALGID.
 */
namespace DraleRio.Reinnoire.Core;

/// <summary>
/// Raised when the provider refuses the hash algorithm the request is signed with.
/// </summary>
public sealed class WeakSignatureException : InvalidOperationException
{
    public WeakSignatureException(Exception inner)
        : base(Localizer.L("error.weakSignature"), inner)
    {
    }
}
