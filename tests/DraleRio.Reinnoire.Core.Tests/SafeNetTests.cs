/*
 * Tests SafeNetInstaller with both delegates replaced: the download copies a local file into the
 * requested path, and msiexec records its arguments and returns whatever exit code the test
 * chooses. The installer is pinned to the SHA-256 of that file. Through the main view model, the
 * health function reports the SafeNet state, so a successful run can flip it to Ok and clear the
 * banner.
 */
using System.Security.Cryptography;
using DraleRio.Reinnoire.Core;
using DraleRio.Reinnoire.Core.UI;
using static DraleRio.Reinnoire.Core.SafeNetInstallOutcome;

namespace DraleRio.Reinnoire.Core.Tests;

/// <summary>
/// SafeNetInstaller with its download and msiexec delegates: a local file stands in for the
/// vendor's MSI, and msiexec answers with the exit code a test gives it.
/// </summary>
public sealed class SafeNetTests : IDisposable
{
    private const string Product = "{0B5A2F7E-8C1D-4E3B-9A6F-2D7C4E1B8A90}";
    /// <summary>
    /// A fresh temporary folder per test instance, deleted with everything in it by Dispose.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("safenet-").FullName;
    private readonly string _source;
    private readonly string _pin;
    /// <summary>
    /// Arguments of every msiexec call, in order, across all installers a test builds.
    /// </summary>
    private readonly List<string> _runs = [];

    public SafeNetTests()
    {
        _source = Path.Combine(_folder, "source.msi");
        File.WriteAllBytes(_source, "a local stand-in for the SafeNet MSI"u8.ToArray());
        // The pin is the upper-case hex SHA-256 of the file the download delegate copies, so only
        // that file passes the check.
        _pin = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(_source)));
    }

    /// <summary>
    /// The last delegate reports the product code that the repair uses in its /fa command.
    /// </summary>
    private SafeNetInstaller Installer(string pin, Func<string, int> msiexec) =>
        new("http://localhost/safenet.msi", pin, Path.Combine(_folder, "work"),
            (_, path, _) => { File.Copy(_source, path, overwrite: true); return Task.CompletedTask; },
            (arguments, _) => { _runs.Add(arguments); return Task.FromResult(msiexec(arguments)); },
            () => Product);

    [Fact]
    public async Task Install_runs_msiexec_only_on_the_pinned_msi_and_maps_its_exit_codes()
    {
        // With a pin that does not match the file, the test expects Failed and no msiexec run at
        // all.
        Assert.Equal(Failed, await Installer(new string('0', 64), _ => 0).InstallAsync());
        Assert.Empty(_runs);

        foreach (var (exit, outcome) in new[] { (0, Installed), (3010, RebootRequired), (1641, RebootRequired),
                                                (1602, Cancelled), (1618, Busy), (1603, Failed) })
            Assert.Equal(outcome, await Installer(_pin.ToLowerInvariant(), _ => exit).InstallAsync());
        // Every accepted install runs msiexec with /i.
        Assert.All(_runs, arguments => Assert.StartsWith("/i ", arguments));
        // The downloaded MSI is not left in the work folder after the installs.
        Assert.False(File.Exists(Path.Combine(_folder, "work", "SafeNetAuthenticationClient.msi")));
    }

    [Fact]
    public async Task A_good_install_clears_the_missing_banner()
    {
        var health = SafeNetHealth.Missing;
        // The msiexec delegate sets health to Ok when it runs, so the next refresh reflects a good
        // install.
        var main = NoToken.Main(() => health, Installer(_pin, _ => { health = SafeNetHealth.Ok; return 0; }));
        await main.RefreshAsync();
        Assert.True(main.ShowSafeNetMissing);

        await main.InstallSafeNetAsync();

        Assert.False(main.ShowSafeNetMissing);
        Assert.Equal(StatusKind.Success, main.StatusKind);
    }

    [Fact]
    public async Task Repair_falls_back_to_the_downloaded_msi_when_its_source_is_gone_and_clears_the_damaged_banner()
    {
        var health = SafeNetHealth.Damaged;
        var main = NoToken.Main(() => health, Installer(_pin, arguments =>
        {
            // The first repair, /fa with the product code, returns 1612, which makes the installer
            // try again with the downloaded MSI.
            if (arguments.StartsWith("/fa " + Product))
                return 1612;
            health = SafeNetHealth.Ok;
            return 0;
        }));
        await main.RefreshAsync();
        Assert.True(main.ShowSafeNetDamaged);

        await main.RepairSafeNetAsync();

        // Two runs: the failed /fa repair, then the fallback on SafeNetAuthenticationClient.msi.
        Assert.Equal(2, _runs.Count);
        Assert.Contains("SafeNetAuthenticationClient.msi", _runs[1]);
        Assert.False(main.ShowSafeNetDamaged);
    }

    public void Dispose() => Directory.Delete(_folder, recursive: true);
}
