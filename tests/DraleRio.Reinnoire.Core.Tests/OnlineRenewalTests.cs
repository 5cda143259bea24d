/*
 * Drives the online renewal through the main view model against a local renewal service and a
 * SoftHSM2 token, then checks both the service's recorded orders and the view model's state. A
 * renewal is started without awaiting, and the test answers each step it stops at. For that it
 * waits with local.Until for the flag that marks the step, then sets the answer and confirms. Most
 * tests place an order first with local.PlaceOrderAsync. They then fetch the service's pages with
 * local.Browser, or set an order's fields directly, to move the order on before polling.
 */
using System.Security.Cryptography.X509Certificates;
using DraleRio.Reinnoire.Core.Online;
using DraleRio.Reinnoire.Core.UI;

namespace DraleRio.Reinnoire.Core.Tests;

/// <summary>The online renewal's jobs, from MainViewModel against the replacement service and a SoftHSM2 token.</summary>
[Collection(SoftHsmToken.Collection)]
public sealed class OnlineRenewalTests
{
    [Fact]
    public async Task RenewsOnlineWithTheChosenPeriodTheBillAndAnAcceptedPromo()
    {
        await OneThread.Switch();
        await using var local = await LocalRenewalService.StartAsync();
        var main = local.Main;
        // Left running so the test can answer the period, data and billing steps in turn; it is
        // awaited only once billing is saved.
        var renewal = main.RenewOnlineAsync();
        await local.Until(() => main.IsChoosingPeriod, renewal);
        // The preselected period is renew-12; switching to renew-24 is what the order check at the
        // end proves was sent.
        Assert.Equal("renew-12", main.SelectedPeriod!.Option.ProductId);
        main.SelectedPeriod = main.PeriodOptions.Single(p => p.Option.ProductId == "renew-24");
        main.ConfirmPeriod();
        await local.Until(() => main.IsAskingDataChange, renewal);
        main.DataUnchangedSelected = true;
        main.ConfirmDataAnswer();
        await local.Until(() => main.ShowBillingForm, renewal);

        main.PromoCode = "SUMMER";
        // SUMMER is an unknown code, so the view model shows the unknown-reason message and does
        // not apply it.
        await main.ApplyPromoAsync();
        Assert.Equal(Localizer.L("promo.reason.unknown"), main.PromoError);
        // The billing fields are still empty here, so saving keeps the view model on the billing
        // step instead of finishing the renewal.
        main.SaveBilling();
        Assert.True(main.IsBillingStep);
        main.PromoCode = "WINTER";
        await main.ApplyPromoAsync();
        Assert.True(main.HasAppliedPromo);
        (main.BillingForm.Name, main.BillingForm.City, main.BillingForm.County, main.BillingForm.Country) = ("Ana Test", "Cluj-Napoca", "Cluj", "RO");
        main.SaveBilling();
        // Completes only after the filled form is saved.
        await renewal;

        var order = Assert.Single(local.Service.Orders.Values);
        // The single order carries the chosen period, the accepted promo and the billing name,
        // read from the order's billing JSON under "name".
        Assert.Equal(("renew-24", "WINTER", "Ana Test"), (order.Period.ProductId, order.PromoCode, order.Billing!["name"]!.GetValue<string>()));
        Assert.True(main.HasOnlineProgress);
        // Nothing has been identified yet, so progress shows with identification still open and
        // the rail payment offered.
        Assert.False(main.OnlineIdentified);
        Assert.True(main.ShowRailPayment);
        Assert.Equal("Ana Test", main.InvoiceTo!.Who);
    }

    [Fact]
    public async Task OpensTheServicesLinksAndIdentificationIsTakenFromItsPage()
    {
        await OneThread.Switch();
        await using var local = await LocalRenewalService.StartAsync();
        var main = local.Main;
        await local.PlaceOrderAsync();
        Assert.True(main.HasIdentificationLink && main.HasPaymentLink);

        await main.OpenIdentificationAsync();
        await main.OpenPaymentAsync();
        // The opened URLs are recorded in call order, identification first, then payment.
        Assert.Equal([main.IdentificationLink!.Url, main.PaymentLink!.Url], local.Opened);
        Assert.Contains("Unpaid", await local.Browser.GetStringAsync(main.PaymentLink.Url));
        // Fetching the identification page is what marks the order identified on the service,
        // which the poll below picks up.
        await local.Browser.GetStringAsync(main.IdentificationLink.Url);

        await main.NewCodesAsync();
        // Asking for new codes drops the current identification link.
        Assert.False(main.HasIdentificationLink);
        await main.PollOnlineAsync(asked: true);
        // Identified but not paid, because only the identification page was fetched.
        Assert.True(main.OnlineIdentified);
        Assert.False(main.OnlinePaid);
    }

    [Fact]
    public async Task InstallsTheIssuedCertificateOnceIdentifiedAndPaid()
    {
        await OneThread.Switch();
        await using var local = await LocalRenewalService.StartAsync();
        var main = local.Main;
        await local.PlaceOrderAsync();
        await local.Browser.GetStringAsync(main.IdentificationLink!.Url);
        // Payment is set directly on the service's order, so the next poll finds it both
        // identified and paid.
        local.Service.Orders.Values.Single().Paid = true;

        await main.PollOnlineAsync();
        Assert.True(main.IsCertificateReady);
        await main.InstallReadyCertificateAsync();

        Assert.Equal(StatusKind.Success, main.StatusKind);
        var order = local.Service.Orders.Values.Single();
        Assert.True(order.Installed);
        var renewed = X509CertificateLoader.LoadCertificate(order.Issued!);
        Assert.Contains(main.Certificates, c => c.Thumbprint == renewed.Thumbprint);
        // The renewed certificate carries the same public key, so the renewal reuses the existing
        // token key.
        Assert.Equal(local.Certificate.PublicKey.EncodedKeyValue.RawData, renewed.PublicKey.EncodedKeyValue.RawData);
    }

    [Fact]
    public async Task RekeysOnTheTokenWhenTheServerAsksAndRemovesTheOldCertificate()
    {
        await OneThread.Switch();
        // The token's key is RSA 2048 and the service demands at least 3072 bits, so after
        // identification it asks for a rekey.
        await using var local = await LocalRenewalService.StartAsync(minimumKeyBits: 3072);
        var main = local.Main;
        await local.PlaceOrderAsync("renew-org");
        // The renew-org product offers no rail payment.
        Assert.False(main.ShowRailPayment);
        await local.Browser.GetStringAsync(main.IdentificationLink!.Url);
        await main.PollOnlineAsync();
        Assert.True(main.IsRekeyPending);
        Assert.Contains(Localizer.L("rekey.reason.weakKey"), main.RekeyBody);

        await main.RekeyAsync();
        var order = local.Service.Orders.Values.Single();
        // The rekey sends a new request, which the service stores on the order before issuing.
        Assert.NotNull(order.RekeyCsr);
        await main.PollOnlineAsync();
        await main.InstallReadyCertificateAsync();
        Assert.True(main.ShowOldCertificateNotice);
        // Once the renewal is installed, the old certificate is offered for removal, and removing
        // it clears the notice.
        await main.RemoveOldCertificateAsync();

        Assert.False(main.ShowOldCertificateNotice);
        var renewed = X509CertificateLoader.LoadCertificate(order.Issued!);
        // The issued certificate is for the new 3072-bit key, and it is the only one still listed.
        Assert.Equal(3072, renewed.GetRSAPublicKey()!.KeySize);
        Assert.Equal(renewed.Thumbprint, Assert.Single(main.Certificates).Thumbprint);
    }

    [Fact]
    public async Task ChangesWhoIsInvoicedOnTheServer()
    {
        await OneThread.Switch();
        await using var local = await LocalRenewalService.StartAsync();
        var main = local.Main;
        await local.PlaceOrderAsync();
        Assert.True(main.CanChangeInvoiceTo);

        var change = main.ChangeInvoiceToAsync();
        // Waits for the billing summary, then switches to the editable form so the name can be
        // changed before saving.
        await local.Until(() => main.ShowBillingSummary, change);
        main.ChangeBilling();
        main.BillingForm.Name = "Ion Pop";
        main.SaveBilling();
        await change;

        // The change reaches the service's order and the invoice shown in the view model.
        Assert.Equal("Ion Pop", local.Service.Orders.Values.Single().Billing!["name"]!.GetValue<string>());
        Assert.Equal("Ion Pop", main.InvoiceTo!.Who);
    }

    [Fact]
    public async Task RefusedRenewalsShowTheProgramsOwnMessages()
    {
        await OneThread.Switch();
        // A certificate the service did not issue.
        await using (var local = await LocalRenewalService.StartAsync())
        {
            // A second key, id 02, certified by the token's own CA, gives a certificate the
            // service has no record of.
            local.Token.GenerateKey("02");
            local.Token.Issue(local.Token.Ca, id: "02");
            await local.Main.RefreshAsync();
            // Selects that certificate rather than local.Certificate, which is the service's.
            local.Main.SelectedCertificate = local.Main.Certificates.Single(c => c.Thumbprint != local.Certificate.Thumbprint);
            await local.Main.RenewOnlineAsync();
            Assert.Equal((StatusKind.Error, Localizer.L("online.notRenewable")), (local.Main.StatusKind, local.Main.StatusMessage));
        }
        // The service refuses the program's own credentials.
        await using (var local = await LocalRenewalService.StartAsync(clientSecret: "old"))
        {
            await local.Main.RenewOnlineAsync();
            Assert.Equal((StatusKind.Error, Localizer.L("online.updateRequired")), (local.Main.StatusKind, local.Main.StatusMessage));
            // No challenge was recorded, so the refusal came before any challenge was issued.
            Assert.Empty(local.Service.Challenges);
        }
        // An update the feed requires stops the renewal before it reaches the service.
        await using (var local = await LocalRenewalService.StartAsync())
        {
            // Applying a feed that requires version 2.5 makes the gate block the renewal.
            local.Gate.ApplyAppcast(UpdateGateTests.Appcast("2.5"));
            // The task is already complete when returned, so the renewal stops before any await
            // and never contacts the service.
            Assert.True(local.Main.RenewOnlineAsync().IsCompleted);
            Assert.Empty(local.Service.Challenges);
        }
    }
}
