/*
 * Subclasses the WPF Application so that on exit it first disposes the updater controller and then
 * lets the base exit handling finish.
 */
using System.Windows;
using DraleRio.Reinnoire.Core;
using DraleRio.Reinnoire.Services;
using DraleRio.Reinnoire.Views;
using Wpf.Ui.Appearance;
using Point = System.Drawing.Point;
using MessageBox = System.Windows.MessageBox;
using Rectangle = System.Drawing.Rectangle;
using Application = System.Windows.Application;
using DraleRio.Reinnoire.Libs;
using Reinnoire.Core.Libs;

namespace DraleRio.Reinnoire;

public partial class App : Application
{
    private UpdaterController? _updater;

    protected override void OnExit(ExitEventArgs e)
    {
        // The null-conditional call lets exit still complete if no updater was ever created.
        _updater?.Dispose();
        base.OnExit(e);
    }
}
