/*
 * Runs the tray-resident app. Startup claims a named mutex so a second launch shuts down at once,
 * logs and swallows unhandled UI-thread exceptions, and stops unless the licence is accepted. Only
 * then does it start the dock controller with the app-owned frame clock and build the tray icon,
 * whose menu routes to the controller, the config folder, the licence and quit. QuitApp tears down
 * the tray, controller and clock in that order before Shutdown. OnExit repeats the tray and
 * controller cleanup for exits that bypass QuitApp.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using ValvoTo.Interop;

namespace ValvoTo;

public partial class App : System.Windows.Application
{
    // One frame pump for every UI animation, handed to the dock controller.
    // Owned here so it outlives whichever dock/host instance is current.
    private readonly FrameClock _frames = new FrameClock();

    private DockController? _controller;
    private NotifyIcon? _tray;
    private static Mutex? _single;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Passing initiallyOwned true means first comes back false when another process already
        // created this name, and that instance quits.
        _single = new Mutex(true, "ValvoTo.SingleInstance", out bool first);
        if (!first) { Shutdown(); return; }

        DispatcherUnhandledException += (_, args) =>
        {
            ConfigService.Log($"Unhandled: {args.Exception}");
            // Setting Handled keeps the dispatcher running, so a failing UI handler is logged
            // instead of ending the app.
            args.Handled = true;
        };

        // Declining exits before any dock window or tray icon exists, so nothing needs tearing
        // down here.
        if (!Eula.EnsureAccepted())
        {
            Shutdown();
            return;
        }

        _controller = new DockController(_frames);
        _controller.Start();

        SetupTray();
    }

    private void SetupTray()
    {
        _tray = new NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "ValvoTo",
            Visible = true,
        };

        var menu = new ContextMenuStrip();
        // The null-conditional calls matter because QuitApp nulls the controller while the menu
        // can still raise events.
        menu.Items.Add("Dock Settings…", null, (_, _) => _controller?.OpenSettings());
        menu.Items.Add("Reload config", null, (_, _) => _controller?.ReloadItems());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Open config folder", null, (_, _) =>
        {
            // With UseShellExecute the shell opens the directory in its default handler rather
            // than trying to run it as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = ConfigService.ConfigDir,
                UseShellExecute = true,
            });
        });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Licence Agreement…", null, (_, _) => Eula.ShowForReview());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quit ValvoTo", null, (_, _) => QuitApp());
        _tray.ContextMenuStrip = menu;
        _tray.DoubleClick += (_, _) => _controller?.OpenSettings();
    }

    private void QuitApp()
    {
        if (_tray is not null) { _tray.Visible = false; _tray.Dispose(); _tray = null; }
        _controller?.Dispose();
        _controller = null;
        _frames.Dispose();
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // After QuitApp the tray field is already null and the controller null, so this only acts
        // when shutdown came another way.
        if (_tray is not null) { _tray.Visible = false; _tray.Dispose(); }
        _controller?.Dispose();
        base.OnExit(e);
    }
}
