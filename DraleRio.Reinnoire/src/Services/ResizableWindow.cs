/*
 * Lets the user resize a dialog that sizes itself to its content, never narrower than the width
 * it opened with.
 */
using System.Windows;

namespace DraleRio.Reinnoire.Services;

public static class ResizableWindow
{
    public static void Enable(Window window, double minWidth)
    {
        window.MinWidth = minWidth;
        window.ResizeMode = ResizeMode.CanResize;
    }
}
