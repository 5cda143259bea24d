/*
 * Subclasses the WPF Application so that on exit it first disposes the updater controller and then
 * lets the base exit handling finish. OnStartup is the composition root: it makes the core's real
 * parts, hands them to MainViewModel and shows the main window. The renewal service's addresses and
 * client credentials come from REINNOIRE_TOKEN_URL, REINNOIRE_API_URL, REINNOIRE_CLIENT_ID and
 * REINNOIRE_CLIENT_SECRET; unset, they point at a service on this computer.
 */
using System.Windows;
using DraleRio.Reinnoire.Core;
using DraleRio.Reinnoire.Core.Online;
using DraleRio.Reinnoire.Core.UI;
using DraleRio.Reinnoire.Services;
using DraleRio.Reinnoire.Views;
using Wpf.Ui.Appearance;
using Point = System.Drawing.Point;
using MessageBox = System.Windows.MessageBox;
using Rectangle = System.Drawing.Rectangle;
using Application = System.Windows.Application;

namespace DraleRio.Reinnoire;

public partial class App : Application
{
    private UpdaterController? _updater;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Localizer.Language = Localizer.DetectSystemLanguage();
        BrandTheme.Apply(ApplicationTheme.Light);

        var runner = new StaRunner();
        var builder = new RenewalRequestBuilder();
        var installer = new CertificateInstaller();
        var api = new RenewalApi(new System.Net.Http.HttpClient(), new RenewalApiOptions(
            new Uri(Setting("REINNOIRE_TOKEN_URL", "http://localhost:5080/oauth2/token")),
            Setting("REINNOIRE_CLIENT_ID", "reinnoire"),
            Setting("REINNOIRE_CLIENT_SECRET", "local"),
            new Uri(Setting("REINNOIRE_API_URL", "http://localhost:5080/"))));
        MainWindow? window = null;
        var pinPrompt = new PinOverlay.Prompt(() => window!.Pin);
        var online = new OnlineRenewal(api, builder, installer, new Pkcs11Rekey(), runner, pinPrompt,
            new JsonRenewalOrderMemory(), new JsonRekeyKeyMemory());
        var gate = new UpdateGate(typeof(App).Assembly.GetName().Version);
        _updater = new UpdaterController(gate);

        var vm = new MainViewModel(new CertificateStore(), builder, installer, runner, pinPrompt,
            online: online, links: new ShellLinkOpener(), safeNetHealth: SafeNetClient.Check,
            recovery: new TokenRecovery(api, new Pkcs11TokenAdmin(), runner),
            safeNetInstaller: new SafeNetInstaller(), oldCertificates: new JsonOldCertificateMemory(),
            updateGate: gate)
        { BillingSummaryFirst = true, PromoOffered = true };
        window = new MainWindow(vm, _updater);
        MainWindow = window;
        window.Show();
        _updater.StartBackgroundChecks();
    }

    /// <summary>An environment variable, or the local default when it is unset or blank.</summary>
    private static string Setting(string name, string fallback)
        => Environment.GetEnvironmentVariable(name) is { Length: > 0 } value && !string.IsNullOrWhiteSpace(value) ? value : fallback;

    protected override void OnExit(ExitEventArgs e)
    {
        // The null-conditional call lets exit still complete if no updater was ever created.
        _updater?.Dispose();
        base.OnExit(e);
    }
}
