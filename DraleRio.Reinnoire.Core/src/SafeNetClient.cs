/*
 * Judges whether the token vendor's client software is installed. It reads the registration of
 * that software's key storage provider and base cryptographic provider in the 64-bit machine
 * registry, and checks that each registered DLL exists on disk. A process-wide flag, set by
 * ProviderMissingException and cleared by ClearProviderFailure, lets Check report a provider that
 * is registered and present yet failed to load. DownloadUrl picks the installer by the system's
 * bitness.
 */
using System.IO;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace DraleRio.Reinnoire.Core;

/// <summary>
/// Tokens are driven through the SafeNet providers, and those providers are
/// registry entries that installing the SafeNet Authentication Client puts
/// there. Without it a token is present on the reader and in the store, and
/// not one of the calls that uses it can work. The download is pinned to the
/// 10.9 R1 build.
/// </summary>
public static class SafeNetClient
{
    internal const string DownloadUrlX64 = "https://dralerio.ro/media/SafeNetAuthenticationClient-x64-10.9-R1.msi";
    internal const string DownloadUrlX86 = "https://dralerio.ro/media/SafeNetAuthenticationClient-x32-10.9-R1.msi";

    /// <summary>
    /// Goes by the operating system's bitness, not the process's, so a 32-bit process on a 64-bit
    /// system gets the 64-bit installer.
    /// </summary>
    public static string DownloadUrl =>
        Environment.Is64BitOperatingSystem ? DownloadUrlX64 : DownloadUrlX86;

    // Either provider's registration counts as installed.
    internal const string KspName = "SafeNet Smart Card Key Storage Provider";
    internal const string CspName = "eToken Base Cryptographic Provider";

    // Set when a provider DLL failed to load, so a later check reports it.
    private static volatile bool s_providerFailed;

    /// <summary>
    /// The flag is volatile, so a value set on one thread is seen by a Check on another.
    /// </summary>
    internal static void ReportProviderFailure() => s_providerFailed = true;

    internal static void ClearProviderFailure() => s_providerFailed = false;

    public static SafeNetHealth Check()
    {
        try
        {
            using RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? ksp = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Cryptography\Providers\" + KspName);
            using RegistryKey? um = ksp?.OpenSubKey("UM");
            using RegistryKey? csp = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography\Defaults\Provider\" + CspName);

            // Missing only when neither provider is registered.
            if (ksp is null && csp is null)
                return SafeNetHealth.Missing;

            // Damaged when a registered image path names a file that does not exist; an absent or
            // blank value does not count as damage.
            if (MissingDll(um?.GetValue("Image") as string) is not null
                || MissingDll(csp?.GetValue("Image Path") as string) is not null)
                return SafeNetHealth.Damaged;

            // With the registration intact, a load failure reported since the last clear takes
            // precedence over Ok.
            return s_providerFailed ? SafeNetHealth.ProviderFailed : SafeNetHealth.Ok;
        }
        catch (Exception ex)
        {
            AppLog.Error("Checking for SafeNet Authentication Client failed", ex);
            // A failure while reading the registry is logged and reported as Ok, not as a problem.
            return SafeNetHealth.Ok;
        }
    }

    // Registered images are often expandable strings holding %SystemRoot%.
    internal static string? MissingDll(string? image, string? systemDirectory = null)
    {
        if (string.IsNullOrWhiteSpace(image))
            return null;
        // Example: a relative image such as x.dll becomes the system directory joined with x.dll,
        // while a path that is rooted after expansion is used as is.
        string path = Environment.ExpandEnvironmentVariables(image.Trim());
        if (!Path.IsPathRooted(path))
            path = Path.Combine(systemDirectory ?? Environment.SystemDirectory, path);
        // Returns the missing path, or null when the file exists.
        return File.Exists(path) ? null : path;
    }
}
