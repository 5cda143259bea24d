/*
 * Opens a link in the holder's default browser through the shell; false when that fails.
 */
using System.Diagnostics;
using DraleRio.Reinnoire.Core;

namespace DraleRio.Reinnoire.Services;

public sealed class ShellLinkOpener : ILinkOpener
{
    public bool Open(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Error("Opening a link failed", ex);
            return false;
        }
    }
}
