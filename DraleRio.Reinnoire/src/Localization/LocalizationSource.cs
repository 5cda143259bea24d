/*
 * Turns every Localizer language change into one PropertyChanged notification for Version on a
 * single shared instance. The counter differs after each switch, so any binding that reads Version
 * re-runs its converter and fetches the new translation.
 */
using System.ComponentModel;
using DraleRio.Reinnoire.Core;

namespace DraleRio.Reinnoire.Localization;

/// <summary>
/// The single change-notification point for localized text.
///
/// Version is the whole interface with the view layer: every <c>loc:Loc</c> binding reads this
/// object's Version, so a language switch re-evaluates them all.
/// </summary>
public sealed class LocalizationSource : INotifyPropertyChanged
{
    public static LocalizationSource Instance { get; } = new();

    /// <summary>
    /// One shared argument object for every <see cref="Version"/> change notification.
    /// </summary>
    private static readonly PropertyChangedEventArgs VersionChanged = new(nameof(Version));

    private int _version;

    /// <summary>
    /// Bumped on every language switch, so a bound property that read it (the translated string
    /// itself) is re-evaluated and picks up the new culture's string.
    /// </summary>
    public int Version => _version;

    private LocalizationSource()
    {
        // Subscribed once, in the only constructor of the static singleton, and never removed.
        Localizer.LanguageChanged += () =>
        {
            // Incremented before the event is raised, so handlers that read Version see the new
            // value.
            _version++;
            PropertyChanged?.Invoke(this, VersionChanged);
        };
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
