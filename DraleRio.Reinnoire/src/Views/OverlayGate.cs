/*
 * Chooses at most one of the registered surfaces to show and collapses the rest. Add and every
 * outside Update call recompute the choice. An entry that is already shown and holds keeps the
 * slot; otherwise the first wanting entry, in registration order, wins. A surface that goes from
 * hidden to visible has its Shown hook run after all visibilities are set.
 */
using System.Windows;

namespace DraleRio.Reinnoire.Views;

/// <summary>
/// Decides which modal surface owns the main window right now. Within the window, whatever
/// is on top takes the mouse and keyboard, so an overlay has to collapse the moment it stops
/// being the thing in front.
/// <para>
/// Each entry names the element, whether it wants to be shown, and whether it keeps the
/// slot once it is shown.
/// </para>
/// </summary>
public sealed class OverlayGate
{
    /// <param name="Wants">This surface has something to show.</param>
    /// <param name="Holds">While shown, it keeps the slot even if an earlier entry wants it.
    /// Defaults to never.</param>
    /// <param name="Shown">Runs on a surface when the gate brings it to the front, after
    /// Visibility has been updated.</param>
    private sealed record Entry(UIElement Element, Func<bool> Wants, Func<bool> Holds, Action? Shown);

    private readonly List<Entry> _entries = [];

    public void Add(UIElement element, Func<bool> wants, Func<bool>? holds = null, Action? shown = null)
    {
        _entries.Add(new Entry(element, wants, holds ?? (() => false), shown));
        Update();
    }

    public static bool IsShown(UIElement element) => element.Visibility == Visibility.Visible;

    /// <summary>Callable from outside (a surface closing its own state, e.g.) to have the
    /// gate re-evaluate now.</summary>
    public void Update()
    {
        // Example: with entries [Pin, Message] both wanting, Pin is chosen, but if Message is
        // already shown and holds, Message stays. If no entry wants, target is null and every
        // entry collapses.
        var target = _entries.FirstOrDefault(e => IsShown(e.Element) && e.Holds())
                     ?? _entries.FirstOrDefault(e => e.Wants());
        Entry? promoted = null;
        foreach (var e in _entries)
        {
            var on = ReferenceEquals(e, target);
            // Compared before the set, on the value it actually displays.
            if (on && !IsShown(e.Element)) promoted = e;
            e.Element.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        }
        // Only a surface that just came to the front gets its Shown hook.
        promoted?.Shown?.Invoke();
    }
}
