/*
 * Presents one available update to NetSparkle through its IUpdateAvailable contract and turns the
 * user's choice into a single UserResponded event. The constructor fills the text from the first
 * item in the list. For a required update it hides the skip and remind-later buttons. It hides the
 * release notes link unless that link is an absolute http or https URL, and it enables Download
 * only for an https link. Every button and the Closing event go through Respond, which records the
 * result once and ignores later calls. Download opens the link in the browser and then reports
 * RemindMeLater.
 */
using System.Diagnostics;
using System.Windows;
using DraleRio.Reinnoire.Core;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace DraleRio.Reinnoire.Views
{
    /// <summary>
    /// The update prompt. NetSparkle shows it in place of its own window through the IUpdateAvailable
    /// contract; the download link is opened in the browser.
    /// </summary>
    public partial class UpdatePromptWindow : FluentWindow, NetSparkleUpdater.Interfaces.IUpdateAvailable
    {
        /// <summary>
        /// Starts as None, so Result reads None until Respond has run.
        /// </summary>
        private NetSparkleUpdater.Enums.UpdateAvailableResult _result = NetSparkleUpdater.Enums.UpdateAvailableResult.None;
        /// <summary>
        /// Set by the first Respond call; any later call returns early, so closing the window after
        /// a button click does not report None over the user's choice.
        /// </summary>
        private bool _responded;
        private readonly string _releaseNotesUrl;
        private readonly string _downloadUrl;

        public NetSparkleUpdater.AppCastItem CurrentItem { get; }

        public UpdatePromptWindow(System.Collections.Generic.List<NetSparkleUpdater.AppCastItem> updates,
            string appName, string currentVersion, bool required = false)
        {
            InitializeComponent();

            // An empty list falls back to a new AppCastItem, so the rest of the constructor still
            // has an item to read.
            CurrentItem = updates.FirstOrDefault() ?? new NetSparkleUpdater.AppCastItem();

            // ShortVersion is preferred; with neither set, the version shows as an empty string.
            var newVersion = CurrentItem.ShortVersion ?? CurrentItem.Version ?? "";
            InfoText.Text = Localizer.L(required ? "update.required.info" : "update.available.info", newVersion, currentVersion);

            if (required)
            {
                HeadingText.Text = Localizer.L("update.required.heading");
                SkipButton.Visibility = Visibility.Collapsed;
                RemindLaterButton.Visibility = Visibility.Collapsed;
            }

            _releaseNotesUrl = CurrentItem.ReleaseNotesLink;
            if (!IsHttpUrl(_releaseNotesUrl))
                ReleaseNotesLink.Visibility = Visibility.Collapsed;

            _downloadUrl = CurrentItem.DownloadLink;
            // This check is stricter than IsHttpUrl: an http link can still show release notes,
            // but here it leaves Download disabled.
            DownloadButton.IsEnabled = Uri.TryCreate(_downloadUrl, UriKind.Absolute, out var downloadUri) && downloadUri.Scheme == Uri.UriSchemeHttps;
            if (!DownloadButton.IsEnabled)
                AppLog.Info("Update item has no https download link");

            Loaded += (_, _) => BringToFront();
            // Closing through the title bar reports None; after a button click this call does
            // nothing.
            Closing += (_, _) => Respond(NetSparkleUpdater.Enums.UpdateAvailableResult.None);
        }

        NetSparkleUpdater.Enums.UpdateAvailableResult NetSparkleUpdater.Interfaces.IUpdateAvailable.Result => _result;
        NetSparkleUpdater.AppCastItem NetSparkleUpdater.Interfaces.IUpdateAvailable.CurrentItem => CurrentItem;

        public event NetSparkleUpdater.UserRespondedToUpdate UserResponded;

        void NetSparkleUpdater.Interfaces.IUpdateAvailable.Show() => Show();

        void NetSparkleUpdater.Interfaces.IUpdateAvailable.Close() => Close();

        void NetSparkleUpdater.Interfaces.IUpdateAvailable.BringToFront() => BringToFront();

        void NetSparkleUpdater.Interfaces.IUpdateAvailable.HideReleaseNotes() => ReleaseNotesLink.Visibility = Visibility.Collapsed;

        void NetSparkleUpdater.Interfaces.IUpdateAvailable.HideRemindMeLaterButton() => RemindLaterButton.Visibility = Visibility.Collapsed;

        void NetSparkleUpdater.Interfaces.IUpdateAvailable.HideSkipButton() => SkipButton.Visibility = Visibility.Collapsed;

        private void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo(_downloadUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppLog.Error("Opening the download link failed", ex);
            }

            // Reported even when starting the browser failed; Respond does not close the window.
            Respond(NetSparkleUpdater.Enums.UpdateAvailableResult.RemindMeLater);
        }

        private void RemindLaterButton_Click(object sender, RoutedEventArgs e) => Respond(NetSparkleUpdater.Enums.UpdateAvailableResult.RemindMeLater);

        private void SkipButton_Click(object sender, RoutedEventArgs e) => Respond(NetSparkleUpdater.Enums.UpdateAvailableResult.SkipUpdate);

        private void Respond(NetSparkleUpdater.Enums.UpdateAvailableResult result)
        {
            if (_responded)
                return;

            _responded = true;
            _result = result;
            // _result is assigned before the event, so a handler that reads Result sees the
            // choice.
            UserResponded?.Invoke(this, new NetSparkleUpdater.Events.UpdateResponseEventArgs(result, CurrentItem));
        }

        private void ReleaseNotesLink_Click(object sender, RoutedEventArgs e)
        {
            // Rechecked so that only an absolute http or https URL is handed to the shell.
            if (!IsHttpUrl(_releaseNotesUrl))
                return;

            try
            {
                Process.Start(new ProcessStartInfo(_releaseNotesUrl) { UseShellExecute = true });
            }
            catch
            {
                // The link is a convenience; a failure to open it is ignored.
            }
        }

        private static bool IsHttpUrl(string url) =>
            Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

        private void BringToFront()
        {
            Activate();
            // Setting Topmost on and then off lifts the window above the others without leaving it
            // pinned on top.
            Topmost = true;
            Topmost = false;
        }
    }
}
