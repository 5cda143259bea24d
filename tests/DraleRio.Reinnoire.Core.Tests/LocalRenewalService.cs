/*
 * The renewal service's replacement (stubs/RenewalServer), started by the test on free ports of
 * this machine, with a SoftHSM2 token whose certificate the replacement's CA issued and registered.
 * Main is joined as App.OnStartup joins it: the real RenewalApi over HTTP, OnlineRenewal with
 * Pkcs11Rekey and the remembered orders and keys (kept in the token's folder), and TokenRecovery
 * with Pkcs11TokenAdmin. Links are recorded instead of opening a browser; Browser opens them.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using DraleRio.Reinnoire.Core.Online;
using DraleRio.Reinnoire.Core.UI;
using DraleRio.RenewalServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace DraleRio.Reinnoire.Core.Tests;

public sealed class LocalRenewalService : IAsyncDisposable, ILinkOpener
{
    public SoftHsmToken Token { get; } = new();
    public WebApplication Server { get; }
    public RenewalService Service => Server.Services.GetRequiredService<RenewalService>();
    public X509Certificate2 Certificate { get; private set; } = null!;
    public MainViewModel Main { get; private set; } = null!;
    public PinAnswers Pins { get; }
    public List<string> Opened { get; } = [];
    public UpdateGate Gate { get; } = new(new Version(2, 4, 1));
    /// <summary>Trusts the pages' certificate, which the replacement's CA issued.</summary>
    public HttpClient Browser { get; }

    private LocalRenewalService(int minimumKeyBits)
    {
        Pins = new PinAnswers([.. Enumerable.Repeat<string?>(Token.UserPin, 20)]);
        Server = RenewalServer.RenewalServer.Build(new ServerSettings
        {
            HttpPort = 0, HttpsPort = 0, DataFolder = Path.Combine(Token.Folder, "server"), MinimumKeyBits = minimumKeyBits,
            Phone = "+40700000001", Email = "ana@example.com",
            Periods =
            [
                new() { ProductId = "renew-12", Name = "1 year", ValidityMonths = 12, Price = 100, Currency = "RON", Default = true },
                new() { ProductId = "renew-24", Name = "2 years", ValidityMonths = 24, Price = 180, Currency = "RON" },
                new() { ProductId = "renew-org", Name = "1 year, paid by the organisation", ValidityMonths = 12, HolderPays = false },
            ],
            Promo = new() { Code = "WINTER", Campaign = "Winter", Percent = 20 },
        });
        Browser = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, c, _, _) => Service.IssuedHere(c!) });
    }

    public static async Task<LocalRenewalService> StartAsync(int minimumKeyBits = 2048, string clientSecret = "local")
    {
        var local = new LocalRenewalService(minimumKeyBits);
        await local.Server.StartAsync();
        local.Certificate = local.Token.Issue(local.Service.Ca, startedDaysAgo: 1);
        local.Service.Register(local.Certificate, new Pkcs11TokenAdmin().Inspect(local.Certificate.RawData)!.Serial, local.Token.SoPin);
        var url = local.Server.Urls.First(u => u.StartsWith("http:"));
        var api = new RenewalApi(new HttpClient(), new RenewalApiOptions(new Uri(url + "/oauth2/token"), "reinnoire", clientSecret, new Uri(url + "/")));
        var (builder, installer, runner) = (new RenewalRequestBuilder(), new CertificateInstaller(), new TaskRunner());
        var online = new OnlineRenewal(api, builder, installer, new Pkcs11Rekey(), runner, local.Pins,
            new JsonRenewalOrderMemory(Path.Combine(local.Token.Folder, "orders.json")),
            new JsonRekeyKeyMemory(Path.Combine(local.Token.Folder, "keys.json")));
        local.Main = new MainViewModel(new CertificateStore(), builder, installer, runner, local.Pins, online: online, links: local,
            recovery: new TokenRecovery(api, new Pkcs11TokenAdmin(), runner), updateGate: local.Gate)
        { BillingSummaryFirst = true, PromoOffered = true };
        await local.Main.RefreshAsync();
        return local;
    }

    public bool Open(string url)
    {
        Opened.Add(url);
        return true;
    }

    /// <summary>Waits until the condition holds; fails with the status shown if the command ended first.</summary>
    public async Task Until(Func<bool> condition, Task command)
    {
        for (var waited = 0; !condition(); waited += 20)
        {
            Assert.False(command.IsCompleted, $"Ended first: {Main.StatusMessage}");
            Assert.True(waited < 30_000, "Timed out");
            await Task.Delay(20);
        }
    }

    /// <summary>Places an order on the period: data unchanged and, where the holder pays, a new bill typed in the form.</summary>
    public async Task PlaceOrderAsync(string period = "renew-12")
    {
        var renewal = Main.RenewOnlineAsync();
        await Until(() => Main.IsChoosingPeriod, renewal);
        Main.SelectedPeriod = Main.PeriodOptions.Single(p => p.Option.ProductId == period);
        var holderPays = Main.SelectedPeriod.Option.HolderPays;
        Main.ConfirmPeriod();
        await Until(() => Main.IsAskingDataChange, renewal);
        Main.DataUnchangedSelected = true;
        Main.ConfirmDataAnswer();
        if (holderPays)
        {
            await Until(() => Main.ShowBillingForm, renewal);
            (Main.BillingForm.Name, Main.BillingForm.City, Main.BillingForm.County, Main.BillingForm.Country) = ("Ana Test", "Cluj-Napoca", "Cluj", "RO");
            Main.SaveBilling();
        }
        await renewal;
    }

    public async ValueTask DisposeAsync()
    {
        Browser.Dispose();
        await Server.DisposeAsync();
        Token.Dispose();
    }
}

/// <summary>
/// A thread that runs every continuation posted to it in turn, as the WPF dispatcher runs the
/// program's: a test that awaits Switch() goes on there, and so does each await of the view model.
/// </summary>
public sealed class OneThread : SynchronizationContext, INotifyCompletion
{
    private readonly BlockingCollection<Action> _queue = [];

    private OneThread() => new Thread(() =>
    {
        SetSynchronizationContext(this);
        foreach (var work in _queue.GetConsumingEnumerable())
            work();
    }) { IsBackground = true }.Start();

    public static OneThread Switch() => new();
    public OneThread GetAwaiter() => this;
    public bool IsCompleted => false;
    public void OnCompleted(Action continuation) => _queue.Add(continuation);
    public void GetResult() { }
    public override void Post(SendOrPostCallback d, object? state) => _queue.Add(() => d(state));
}
