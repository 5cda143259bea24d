/*
 * Stands in for the NetSparkleUpdater library, which is not served here: its item, appcast,
 * event and enum types and the interfaces the program's updater and update windows implement,
 * with only the members those use.
 */
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Events;
using NetSparkleUpdater.Interfaces;

namespace NetSparkleUpdater
{
    /// <summary>One release in the appcast.</summary>
    public sealed class AppCastItem
    {
        public string Title { get; set; } = "";
        public string? Version { get; set; }
        public string? ShortVersion { get; set; }
        public string DownloadLink { get; set; } = "";
        public string ReleaseNotesLink { get; set; } = "";
    }

    /// <summary>The parsed feed.</summary>
    public sealed class AppCast
    {
        public string Title { get; set; } = "";
        public List<AppCastItem> Items { get; set; } = [];
    }

    public delegate void UserRespondedToUpdate(object sender, UpdateResponseEventArgs e);
}

namespace NetSparkleUpdater.Enums
{
    public enum SecurityMode { UseIfPossible, OnlyVerifySoftwareDownloads }

    public enum UpdateAvailableResult { None, SkipUpdate, RemindMeLater }
}

namespace NetSparkleUpdater.Events
{
    public sealed class UpdateResponseEventArgs(UpdateAvailableResult result, AppCastItem updateItem) : EventArgs
    {
        public UpdateAvailableResult Result { get; } = result;
        public AppCastItem UpdateItem { get; } = updateItem;
    }
}

namespace NetSparkleUpdater.Interfaces
{
    public interface ILogger
    {
        void PrintMessage(string message, params object[] arguments);
    }

    public interface ISignatureVerifier
    {
        SecurityMode SecurityMode { get; }
    }

    public interface IAppCastGenerator
    {
        AppCast DeserializeAppCast(string appCastString);
        Task<AppCast?> DeserializeAppCastAsync(string appCastString);
        AppCast DeserializeAppCastFromFile(string filePath);
        Task<AppCast?> DeserializeAppCastFromFileAsync(string filePath);
        string SerializeAppCast(AppCast appCast);
        Task<string> SerializeAppCastAsync(AppCast appCast);
        void SerializeAppCastToFile(AppCast appCast, string outputPath);
        Task SerializeAppCastToFileAsync(AppCast appCast, string outputPath);
    }

    /// <summary>The card shown while a check the user asked for runs.</summary>
    public interface ICheckingForUpdates
    {
        event EventHandler? UpdatesUIClosing;
        void Show();
        void Close();
    }

    /// <summary>The prompt offering a newer release.</summary>
    public interface IUpdateAvailable
    {
        UpdateAvailableResult Result { get; }
        AppCastItem CurrentItem { get; }
        event UserRespondedToUpdate UserResponded;
        void Show();
        void Close();
        void BringToFront();
        void HideReleaseNotes();
        void HideRemindMeLaterButton();
        void HideSkipButton();
    }

    /// <summary>Makes the windows the updater shows.</summary>
    public interface IUIFactory
    {
        ICheckingForUpdates ShowCheckingForUpdates();
        IUpdateAvailable CreateUpdateAvailableWindow(List<AppCastItem> updates, string currentVersion, string appName);
        void ShowVersionIsUpToDate();
        void ShowCannotDownloadAppcast(string? message);
    }
}

namespace NetSparkleUpdater.SignatureVerifiers
{
    /// <summary>
    /// Holds the Ed25519 key and the mode. The updater never downloads an installer itself (the
    /// prompt hands the link to the browser) and neither mode verifies the appcast, so nothing is
    /// checked against the key here.
    /// </summary>
    public sealed class Ed25519Checker(SecurityMode mode, string? publicKey = null) : ISignatureVerifier
    {
        public SecurityMode SecurityMode { get; } = mode;
        public string? PublicKey { get; } = publicKey;
    }
}
