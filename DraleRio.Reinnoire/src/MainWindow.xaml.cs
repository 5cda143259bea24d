/*
 * The main window: binds MainViewModel's pages and turns each button into the view model's
 * command. The PIN and confirm overlays share the window through an OverlayGate, the offers the
 * view model raises (install, new key, old certificate) are put to the holder as confirms, the
 * request and response files go through the standard file dialogs, and two timers re-read the
 * tokens and poll an open renewal.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using DraleRio.Reinnoire.Core;
using DraleRio.Reinnoire.Core.UI;
using DraleRio.Reinnoire.Services;
using DraleRio.Reinnoire.Views;
using Microsoft.Win32;
using Wpf.Ui.Controls;
using static DraleRio.Reinnoire.Core.Localizer;

namespace DraleRio.Reinnoire;

public partial class MainWindow : FluentWindow
{
    private readonly MainViewModel _vm;
    private readonly UpdaterController _updater;
    private readonly OverlayGate _gate = new();

    public MainWindow(MainViewModel vm, UpdaterController updater)
    {
        InitializeComponent();
        _vm = vm;
        _updater = updater;
        DataContext = vm;
        LanguageBox.SelectedItem = Localizer.Language;

        // A prompt already in front keeps the window until it is answered.
        _gate.Add(Pin, () => Pin.Wants, () => Pin.Wants, Pin.OnShown);
        _gate.Add(Message, () => Message.Wants, () => Message.Wants, Message.OnShown);
        Pin.Changed += _gate.Update;
        Message.Changed += _gate.Update;
        Closing += (_, e) => e.Cancel = Pin.Wants || Message.Wants;

        vm.InstallOffered += async () =>
        {
            if (await Message.ConfirmAsync(L("install.ready.heading"), L("install.ready.body"), L("install.ready.now"),
                    MessageDialog.Kind.Success, ControlAppearance.Primary, L("install.ready.later"), primaryAsDefault: true))
                await vm.InstallReadyCertificateAsync();
        };
        vm.RekeyDue += async () =>
        {
            if (await Message.ConfirmAsync(L("rekey.banner.heading"), vm.RekeyBody, L("rekey.banner.action"),
                    MessageDialog.Kind.Information, ControlAppearance.Primary, L("rekey.banner.later")))
                await vm.RekeyAsync();
        };
        vm.OldCertificateOffered += async () =>
        {
            if (await Message.ConfirmAsync(L("rekey.oldCertificate.heading"), vm.OldCertificateBody,
                    L("rekey.oldCertificate.action"), cancelText: L("rekey.oldCertificate.later")))
                await vm.RemoveOldCertificateAsync();
        };

        Loaded += async (_, _) =>
        {
            await vm.RefreshAsync();
            Every(TimeSpan.FromSeconds(5), vm.RefreshIfChangedAsync);
            Every(TimeSpan.FromMinutes(1), () => vm.PollOnlineAsync());
        };
    }

    private static void Every(TimeSpan interval, Func<Task> work)
    {
        var timer = new DispatcherTimer { Interval = interval };
        timer.Tick += async (_, _) => await work();
        timer.Start();
    }

    private void Home_Click(object sender, RoutedEventArgs e) => _vm.CurrentPage = AppPage.Home;
    private void Renewal_Click(object sender, RoutedEventArgs e) => _vm.CurrentPage = AppPage.Renewal;
    private void Recovery_Click(object sender, RoutedEventArgs e) => _vm.CurrentPage = AppPage.Recovery;

    private void Language_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        Localizer.Language = (AppLanguage)LanguageBox.SelectedItem;
        _vm.RetranslateTexts();
    }

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e) => await _updater.CheckNowAsync();
    private async void UpdateRequired_Click(object sender, RoutedEventArgs e) => await _updater.PromptRequiredUpdateAsync();

    private void OpenLog_Click(object sender, RoutedEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo(AppLog.Directory) { UseShellExecute = true }); }
        catch (Exception ex) { AppLog.Error("Opening the log folder failed", ex); }
    }

    private void SafeNetDownload_Click(object sender, RoutedEventArgs e) => _vm.OpenSafeNetDownload();
    private async void SafeNetInstall_Click(object sender, RoutedEventArgs e) => await _vm.InstallSafeNetAsync();
    private async void SafeNetRepair_Click(object sender, RoutedEventArgs e) => await _vm.RepairSafeNetAsync();

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await _vm.RefreshAsync();
    private async void RenewOnline_Click(object sender, RoutedEventArgs e) => await _vm.RenewOnlineAsync();
    private async void Poll_Click(object sender, RoutedEventArgs e) => await _vm.PollOnlineAsync(asked: true);
    private async void InstallReady_Click(object sender, RoutedEventArgs e) => await _vm.InstallReadyCertificateAsync();
    private async void Rekey_Click(object sender, RoutedEventArgs e) => await _vm.RekeyAsync();
    private async void RemoveOld_Click(object sender, RoutedEventArgs e) => await _vm.RemoveOldCertificateAsync();

    private async void Cleanup_Click(object sender, RoutedEventArgs e)
    {
        if (await _vm.FindUnusedKeysAsync() is not { } scan)
            return;
        if (await Message.ConfirmAsync(L("cleanup.confirm.heading"), L("cleanup.confirm.body", scan.Keys.Count),
                L("cleanup.confirm.yes"), cancelText: L("cleanup.confirm.no")))
            await _vm.RemoveUnusedKeysAsync(scan);
    }

    private async void OpenIdentification_Click(object sender, RoutedEventArgs e) => await _vm.OpenIdentificationAsync();
    private async void OpenPayment_Click(object sender, RoutedEventArgs e) => await _vm.OpenPaymentAsync();
    private async void NewCodes_Click(object sender, RoutedEventArgs e) => await _vm.NewCodesAsync();

    private void ConfirmPeriod_Click(object sender, RoutedEventArgs e) => _vm.ConfirmPeriod();
    private void CancelPeriod_Click(object sender, RoutedEventArgs e) => _vm.CancelPeriod();
    private void ConfirmData_Click(object sender, RoutedEventArgs e) => _vm.ConfirmDataAnswer();
    private void CancelData_Click(object sender, RoutedEventArgs e) => _vm.CancelDataQuestion();
    private void ContinueDataChanged_Click(object sender, RoutedEventArgs e) => _vm.ContinueDataChanged();
    private void BackFromDataChanged_Click(object sender, RoutedEventArgs e) => _vm.BackFromDataChanged();
    private void KeepBilling_Click(object sender, RoutedEventArgs e) => _vm.KeepBilling();
    private void ChangeBilling_Click(object sender, RoutedEventArgs e) => _vm.ChangeBilling();
    private void CancelBilling_Click(object sender, RoutedEventArgs e) => _vm.CancelBilling();
    private void SaveBilling_Click(object sender, RoutedEventArgs e) => _vm.SaveBilling();
    private void BackFromBillingForm_Click(object sender, RoutedEventArgs e) => _vm.BackFromBillingForm();
    private async void ChangeInvoiceTo_Click(object sender, RoutedEventArgs e) => await _vm.ChangeInvoiceToAsync();
    private async void ApplyPromo_Click(object sender, RoutedEventArgs e) => await _vm.ApplyPromoAsync();
    private void RemovePromo_Click(object sender, RoutedEventArgs e) => _vm.RemovePromo();

    private async void Generate_Click(object sender, RoutedEventArgs e)
    {
        if (await _vm.GenerateRequestAsync() is not { } pem)
            return;
        var dialog = new SaveFileDialog { Title = L("dialog.save.title"), Filter = L("dialog.save.filter"), FileName = L("dialog.save.fileName") };
        if (dialog.ShowDialog(this) == true)
            _vm.SaveRequest(dialog.FileName, pem);
        else
            _vm.ReportRequestNotSaved();
    }

    private void CopyRequest_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.LastRequest is not { } pem)
            return;
        Clipboard.SetText(pem);
        _vm.ReportRequestCopied();
    }

    private async void InstallResponse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = L("dialog.open.title"), Filter = L("dialog.open.filter") };
        if (dialog.ShowDialog(this) == true)
            await _vm.InstallAsync(dialog.FileName);
    }

    private async void StartRecovery_Click(object sender, RoutedEventArgs e) => await _vm.StartRecoveryAsync();
    private async void SendCode_Click(object sender, RoutedEventArgs e) => await _vm.Recovery!.SendCodeAsync();
    private async void VerifyCode_Click(object sender, RoutedEventArgs e) => await _vm.Recovery!.VerifyCodeAsync();
    private void NewPin_Changed(object sender, RoutedEventArgs e) => _vm.Recovery!.NewPin = NewPinBox.Password;
    private void RepeatPin_Changed(object sender, RoutedEventArgs e) => _vm.Recovery!.RepeatPin = RepeatPinBox.Password;

    private async void SetPin_Click(object sender, RoutedEventArgs e)
    {
        await _vm.Recovery!.ResetPasswordAsync();
        if (_vm.Recovery.IsFinished)
        {
            NewPinBox.Clear();
            RepeatPinBox.Clear();
        }
    }

    private async void AbandonRecovery_Click(object sender, RoutedEventArgs e) => await _vm.Recovery!.AbandonAsync();
}
