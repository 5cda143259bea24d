/*
 * Reports a token provider whose DLL cannot be loaded as its own localized error, keeping the
 * original error as the inner exception. Building one also raises the failure flag in
 * SafeNetClient, so a later Check reports ProviderFailed; Matches tells callers which exceptions
 * to convert.
 */
namespace DraleRio.Reinnoire.Core;

/// <summary>
/// Raised when the token's provider is registered but its DLL cannot be
/// loaded (NTE_PROVIDER_DLL_FAIL / NTE_PROV_DLL_NOT_FOUND, 0x8009001D /
/// 0x8009001E), in place of the raw OS error.
/// </summary>
public sealed class ProviderMissingException : InvalidOperationException
{
    // HRESULTs are signed; decimal keeps the values readable under the switch.
    private const int NTE_PROVIDER_DLL_FAIL = -2146893795;
    private const int NTE_PROV_DLL_NOT_FOUND = -2146893794;

    public ProviderMissingException(Exception inner)
        : base(Localizer.L("error.providerMissing"), inner)
    {
        // The flag stays set until ClearProviderFailure is called, so every Check until then
        // reports ProviderFailed.
        SafeNetClient.ReportProviderFailure();
    }

    // The code may sit on an inner exception, so the whole chain is searched.
    internal static bool Matches(Exception ex)
    {
        for (Exception? current = ex; current != null; current = current.InnerException)
        {
            switch (current.HResult)
            {
                case NTE_PROVIDER_DLL_FAIL:
                case NTE_PROV_DLL_NOT_FOUND:
                    return true;
            }
        }
        return false;
    }
}
