/*
 * Installs or repairs the token client through Windows Installer. A fresh install downloads the
 * MSI and compares its SHA-256 with the pin for the OS architecture, and it runs msiexec elevated
 * only when they match. A repair first runs msiexec against the ProductCode found in the registry
 * Uninstall keys, and it falls back to the download-and-verify path when msiexec reports the
 * source is absent. Both operations pass through GuardAsync, and Map turns msiexec exit codes into
 * outcomes. The download, the elevated launch and the product lookup are delegates, so the
 * internal constructor can replace each of them.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace DraleRio.Reinnoire.Core;

/// <summary>
/// Downloads the SafeNet Authentication Client MSI, checks it against the SHA-256 pinned here for
/// the machine's architecture, and only then runs msiexec elevated and silent. The pin establishes
/// the integrity of what was downloaded, not that the vendor meant this exact build for us.
/// </summary>
public sealed class SafeNetInstaller : ISafeNetInstaller
{
    /// <summary>
    /// These are the expected hex digests for 64-bit and 32-bit Windows, and they are compared
    /// case-insensitively against the computed hash.
    /// </summary>
    internal const string Sha256X64 = "9811A58283E172AAC3A8B75C0F509697485CA0D80F609E1E7FB5D1B05D9051CC";
    internal const string Sha256X86 = "D2E834953E968E561A7077A8B53D9B60C9B9244BE96010DA37A936CEA576CC5A";

    /// <summary>
    /// This is the Win32 error code from Process.Start that GuardAsync treats as a declined
    /// elevation prompt, and it is kept apart from the msiexec exit codes below.
    /// </summary>
    private const int ErrorCancelledByUser = 1223;
    /// <summary>
    /// Map translates these msiexec exit codes, except ExitSourceAbsent, which only RepairAsync
    /// acts on by retrying from the downloaded MSI.
    /// </summary>
    private const int ExitUserCancelled = 1602;
    private const int ExitSourceAbsent = 1612;
    private const int ExitInstallInProgress = 1618;
    private const int ExitRebootRequired = 3010;
    private const int ExitRebootInitiated = 1641;

    private readonly string _url;
    private readonly string _sha256;
    private readonly string _folder;
    private readonly Func<string, string, CancellationToken, Task> _download;
    private readonly Func<string, CancellationToken, Task<int>> _msiexec;
    private readonly Func<string?> _installedProduct;

    /// <summary>
    /// The pin follows OS bitness, not process bitness, so a 32-bit process on 64-bit Windows still
    /// expects the x64 MSI.
    /// </summary>
    internal static string ExpectedSha256 =>
        Environment.Is64BitOperatingSystem ? Sha256X64 : Sha256X86;

    public SafeNetInstaller()
        : this(SafeNetClient.DownloadUrl, ExpectedSha256, AppLog.Directory, DownloadAsync, RunElevatedAsync, FindInstalledProduct)
    {
    }

    /// <summary>
    /// Every external effect goes through these delegates, and a null installedProduct becomes a
    /// lookup that finds nothing, so RepairAsync then returns Failed.
    /// </summary>
    internal SafeNetInstaller(string url, string sha256, string folder,
        Func<string, string, CancellationToken, Task> download,
        Func<string, CancellationToken, Task<int>> msiexec,
        Func<string?>? installedProduct = null)
    {
        _url = url;
        _sha256 = sha256;
        _folder = folder;
        _download = download;
        _msiexec = msiexec;
        _installedProduct = installedProduct ?? (() => null);
    }

    public Task<SafeNetInstallOutcome> InstallAsync(CancellationToken ct = default) =>
        GuardAsync("Installing", async () =>
        {
            // The install log sits in the same folder as the downloaded MSI, and /norestart lets a
            // needed reboot come back as an exit code for Map instead of happening.
            var log = Path.Combine(_folder, "safenet-install.log");
            AppLog.Info("Installing SafeNet Authentication Client");
            // The argument builder gets the MSI path only after the hash check passes, so msiexec
            // is started only with a file whose hash matched.
            return await WithPinnedMsiAsync(msi => $"/i \"{msi}\" /qn /norestart /l*v \"{log}\"", ct);
        });

    /// <summary>
    /// Repairs the installed product, elevated and silent, by its ProductCode. When Windows Installer
    /// reports that the package it was installed from is gone, the repair is run again from our own
    /// downloaded and verified MSI.
    /// </summary>
    public Task<SafeNetInstallOutcome> RepairAsync(CancellationToken ct = default) =>
        GuardAsync("Repairing", async () =>
        {
            var product = _installedProduct();
            if (product is null)
            {
                AppLog.Info("SafeNet repair: no installed SafeNet Authentication Client product was found");
                return SafeNetInstallOutcome.Failed;
            }

            // The folder is created here because a repair by ProductCode never reaches
            // WithPinnedMsiAsync, which creates it otherwise.
            Directory.CreateDirectory(_folder);
            var log = Path.Combine(_folder, "safenet-repair.log");
            AppLog.Info($"Repairing SafeNet Authentication Client {product} (silent, elevated)");

            // /fa forces all files of the product to be reinstalled, and the product is named by
            // its braced ProductCode.
            var exit = await _msiexec($"/fa {product} /qn /norestart /l*v \"{log}\"", ct);
            AppLog.Info($"SafeNet repair finished with exit code {exit}");

            // For example, exit 1612 sends the repair through the pinned download with /fa on that
            // MSI and the same log path, while exit 0 maps straight to Installed.
            var outcome = exit == ExitSourceAbsent ? await RepairFromOurMsiAsync(log, ct) : Map(exit);
            // A successful repair clears the cached provider failure so the fixed state shows at once;
            // any other outcome leaves it alone.
            if (outcome is SafeNetInstallOutcome.Installed or SafeNetInstallOutcome.RebootRequired)
            {
                SafeNetClient.ClearProviderFailure();
            }

            return outcome;
        });

    private Task<SafeNetInstallOutcome> RepairFromOurMsiAsync(string log, CancellationToken ct)
    {
        AppLog.Info("SafeNet repair: the package it was installed from is gone; repairing from ours");
        return WithPinnedMsiAsync(msi => $"/fa \"{msi}\" /qn /norestart /l*v \"{log}\"", ct);
    }

    /// <summary>
    /// The filtered Win32Exception catch precedes the general one, and cancellation of the
    /// download, the hash or the wait becomes Cancelled (a download's timeout is a failure), so no
    /// exception reaches the caller.
    /// </summary>
    private async Task<SafeNetInstallOutcome> GuardAsync(string what, Func<Task<SafeNetInstallOutcome>> run)
    {
        try
        {
            return await run();
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelledByUser)
        {
            AppLog.Info($"SafeNet {what.ToLowerInvariant()}: the holder declined the elevation prompt");
            return SafeNetInstallOutcome.Cancelled;
        }
        catch (OperationCanceledException ex) when (ex.InnerException is not TimeoutException)
        {
            return SafeNetInstallOutcome.Cancelled;
        }
        catch (Exception ex)
        {
            AppLog.Error($"{what} SafeNet Authentication Client failed", ex);
            return SafeNetInstallOutcome.Failed;
        }
    }

    private async Task<SafeNetInstallOutcome> WithPinnedMsiAsync(Func<string, string> arguments, CancellationToken ct)
    {
        // A blank pin is refused before any network traffic, so Failed comes back without
        // downloading a file that could not match.
        if (string.IsNullOrWhiteSpace(_sha256))
        {
            AppLog.Info("SafeNet installer refused: no SHA-256 is pinned for the MSI");
            return SafeNetInstallOutcome.Failed;
        }

        Directory.CreateDirectory(_folder);
        // The MSI has a fixed name in the log folder, and File.Create in the download overwrites
        // any earlier file there.
        var msi = Path.Combine(_folder, "SafeNetAuthenticationClient.msi");
        try
        {
            AppLog.Info("Downloading the SafeNet Authentication Client installer");
            await _download(_url, msi, ct);

            var actual = await HashAsync(msi, ct);
            // Convert.ToHexString yields uppercase hex, and the case-insensitive comparison also
            // accepts a pin written in lowercase.
            if (!string.Equals(actual, _sha256, StringComparison.OrdinalIgnoreCase))
            {
                AppLog.Info("SafeNet installer refused: its SHA-256 does not match the pinned one");
                return SafeNetInstallOutcome.Failed;
            }

            AppLog.Info("Running the SafeNet Authentication Client installer (silent, elevated)");
            var exit = await _msiexec(arguments(msi), ct);
            AppLog.Info($"SafeNet installer finished with exit code {exit}");
            return Map(exit);
        }
        finally
        {
            // The MSI is deleted on every way out, including a mismatch, an exception or
            // cancellation, and a failed delete is only logged so it cannot replace the real
            // outcome.
            try
            {
                File.Delete(msi);
            }
            catch (Exception ex)
            {
                AppLog.Error("Removing the SafeNet installer failed", ex);
            }
        }
    }

    /// <summary>
    /// Any exit code not listed maps to Failed, including ExitSourceAbsent when it comes from the
    /// install path or the fallback repair.
    /// </summary>
    private static SafeNetInstallOutcome Map(int exit) => exit switch
    {
        0 => SafeNetInstallOutcome.Installed,
        ExitRebootRequired or ExitRebootInitiated => SafeNetInstallOutcome.RebootRequired,
        ExitUserCancelled => SafeNetInstallOutcome.Cancelled,
        ExitInstallInProgress => SafeNetInstallOutcome.Busy,
        _ => SafeNetInstallOutcome.Failed,
    };

    internal static string? FindInstalledProduct()
    {
        // The 64-bit view is searched before the 32-bit one and the first match wins, while an
        // error in one view is logged and the other view is still tried.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var uninstall = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                if (uninstall is null)
                {
                    continue;
                }

                foreach (var name in uninstall.GetSubKeyNames())
                {
                    using var product = uninstall.OpenSubKey(name);
                    var displayName = product?.GetValue("DisplayName") as string;
                    // The case-insensitive prefix match also accepts display names that carry a
                    // version or edition suffix.
                    if (displayName is null ||
                        !displayName.StartsWith("SafeNet Authentication Client", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Only a Windows Installer product; its subkey name is the ProductCode
                    if (product?.GetValue("WindowsInstaller") is int wi && wi == 1 &&
                        Guid.TryParseExact(name, "B", out var code))
                    {
                        // A braced GUID is normalised to uppercase hex in braces, which is the
                        // form the /fa argument receives.
                        return code.ToString("B").ToUpperInvariant();
                    }
                }
            }
            catch (Exception ex)
            {
                AppLog.Error($"Looking up the installed SafeNet Authentication Client ({view}) failed", ex);
            }
        }

        // Null means no matching Windows Installer entry was found in either view.
        return null;
    }

    private static async Task<string> HashAsync(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        var digest = await SHA256.HashDataAsync(stream, ct);
        return Convert.ToHexString(digest);
    }

    private static async Task DownloadAsync(string url, string path, CancellationToken ct)
    {
        // ResponseHeadersRead lets the body be streamed to disk instead of buffered whole in
        // memory.
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        // A non-success status throws before the file is created, and GuardAsync reports it as
        // Failed.
        response.EnsureSuccessStatusCode();

        await using var file = File.Create(path);
        await response.Content.CopyToAsync(file, ct);
    }

    private static async Task<int> RunElevatedAsync(string arguments, CancellationToken ct)
    {
        // The runas verb requires UseShellExecute and raises the elevation prompt, and declining
        // that prompt surfaces as the Win32Exception that GuardAsync catches.
        var startInfo = new ProcessStartInfo("msiexec.exe", arguments)
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
        };

        var process = Process.Start(startInfo) ?? throw new InvalidOperationException("msiexec did not start.");
        using (process)
        {
            // Cancelling the token ends only the wait, and the elevated msiexec process is not
            // stopped by it.
            await process.WaitForExitAsync(ct);
            return process.ExitCode;
        }
    }
}
