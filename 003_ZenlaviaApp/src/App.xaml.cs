/*
 * Starts the WPF desktop app and shuts it down. Startup logs unhandled errors, allows one instance
 * per data root and hands later launches to the first one, then opens the services behind an
 * optional splash. It then builds the main window, the tray icon and notification balloons before
 * starting background work. The `_exiting` flag lets the Closing handler tell a real exit from
 * hide-to-tray. `_dropParent`, set during startup, tells `OnExit` where to remove drive letters
 * after services are disposed with a timeout.
 */
using Zenlavia.App.Infrastructure;
using Zenlavia.Core;
using Zenlavia.Data;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using System.Drawing;

namespace Zenlavia.App;

public partial class App : Application
{
    private System.Windows.Forms.NotifyIcon? _tray;
    private bool _exiting;
    private SingleInstance? _instance;
    /// <summary>
    /// Static so `OnExit` can read the drop folder resolved at startup; it stays null when startup
    /// fails before it is set, which skips the drive-letter cleanup.
    /// </summary>
    private static string? _dropParent;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Only UI-thread exceptions are caught and kept from ending the app. Domain-level ones are
        // just logged, and unobserved task exceptions are logged and marked observed.
        DispatcherUnhandledException += OnUiException;
        AppDomain.CurrentDomain.UnhandledException += (_, a) =>
            AppLog.Error("Unhandled", a.ExceptionObject as Exception);
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, a) =>
        { AppLog.Error("Unobserved task", a.Exception); a.SetObserved(); };

        SplashWindow? splash = null;
        var splashStarted = DateTime.UtcNow;
        AppServices services;
        try
        {
            var paths = new AppPaths(Environment.GetEnvironmentVariable("ZENLAVIA_DATA_DIR"));
            _instance = new SingleInstance(paths.Root);
            // A later process always exits with code 0. The message appears only when
            // `SignalFirst` reports that the first instance could not be reached.
            if (!_instance.IsFirst)
            {
                if (!_instance.SignalFirst())
                    MessageBox.Show(
                        "ZENLAVIA is already running on this data store in another Windows session (or under another account).\n\nClose it there first.",
                        "ZENLAVIA", MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown(0);
                return;
            }
            if (SplashWindow.ShouldShow(e.Args, Environment.GetEnvironmentVariable("ZENLAVIA_DATA_DIR")))
            {
                // A splash that fails to open is logged and dropped, and startup goes on without
                // it.
                try { splash = new SplashWindow(); splash.Show(); splash.SetStatus("Opening the encrypted data store…"); }
                catch (Exception ex) { AppLog.Warn("Splash: " + ex.Message); splash = null; }
            }
            services = AppServices.Start(paths);
            splash?.SetStatus("Preparing the workspace…");
            _dropParent = Zenlavia.App.Rdp.SendSession.DropParent(paths.Root);
            // Orphaned drop sessions are swept before the main window exists.
            Zenlavia.App.Rdp.SendSession.SweepOrphans(_dropParent);
        }
        catch (Exception ex)
        {
            splash?.Close();
            AppLog.Error("Startup failed", ex);
            MessageBox.Show("ZENLAVIA could not open its encrypted data store.\n\n" +
                            Redactor.Redact(ex.Message), "ZENLAVIA", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }

        ThemeService.Initialise(services.Ws.Repo.GetSetting("ui.theme"));

        var main = new MainWindow();
        MainWindow = main;
        main.Closing += (_, ce) =>
        {
            // The close turns into a hide only when the setting is exactly "true". The tray's Exit
            // item sets `_exiting` first, so that close goes through.
            if (!_exiting && services.Ws.Repo.GetSetting("close.to.tray") == "true")
            {
                ce.Cancel = true;
                main.Hide();
                _tray?.ShowBalloonTip(3000, "ZENLAVIA", "ZENLAVIA keeps monitoring in the tray.",
                    System.Windows.Forms.ToolTipIcon.Info);
            }
        };

        CreateTray(main);
        services.Notifier.Raised += n =>
        {
            // Warnings and errors always show a balloon; lower severities show one only while the
            // main window is not active. An empty body becomes a space because `ShowBalloonTip`
            // rejects empty text.
            if (n.Severity >= Severity.Warning || !main.IsActive)
                _tray?.ShowBalloonTip(5000, n.Title, string.IsNullOrEmpty(n.Body) ? " " : n.Body,
                    n.Severity >= Severity.Error ? System.Windows.Forms.ToolTipIcon.Error :
                    n.Severity == Severity.Warning ? System.Windows.Forms.ToolTipIcon.Warning
                                                   : System.Windows.Forms.ToolTipIcon.Info);
        };
        main.Show();
        if (splash != null)
        {
            // The splash stays up at least 600 ms. If startup took 250 ms, it waits another 350
            // ms; past 600 ms there is no wait.
            var remaining = TimeSpan.FromMilliseconds(600) - (DateTime.UtcNow - splashStarted);
            if (remaining > TimeSpan.Zero) await System.Threading.Tasks.Task.Delay(remaining);
            splash.Close();
        }
        // `BeginInvoke` queues the restore on the UI thread, where window members must be
        // accessed.
        _instance?.OnSecondInstance(() => Dispatcher.BeginInvoke(() =>
        {
            main.Show();
            if (main.WindowState == WindowState.Minimized) main.WindowState = WindowState.Normal;
            main.Activate();
        }));
        AppLog.Info("ZENLAVIA started");
        // Background work begins only after the window is shown and the second-instance hook is
        // registered.
        await services.StartBackgroundAsync();
    }

    /// <summary>
    /// Loads the embedded icon at 16×16. A missing resource or a load error falls back to the
    /// system application icon.
    /// </summary>
    private static Icon LoadTrayIcon()
    {
        try
        {
            var info = GetResourceStream(new Uri("pack://application:,,,/Assets/zenlavia.ico", UriKind.Absolute));
            if (info != null)
            {
                using (info.Stream)
                    return new Icon(info.Stream, new System.Drawing.Size(16, 16));
            }
        }
        catch (Exception ex) { AppLog.Warn("Tray icon: " + ex.Message); }
        return SystemIcons.Application;
    }

    private void CreateTray(Window main)
    {
        _tray = new System.Windows.Forms.NotifyIcon
        {
            Text = "ZENLAVIA",
            Icon = LoadTrayIcon(),
            Visible = true,
            ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip()
        };
        _tray.ContextMenuStrip!.Items.Add("Open ZENLAVIA", null, (_, _) => { main.Show(); main.Activate(); });
        _tray.ContextMenuStrip.Items.Add("Exit", null, (_, _) => { _exiting = true; main.Close(); });
        _tray.DoubleClick += (_, _) => { main.Show(); main.Activate(); };
    }

    /// <summary>
    /// Logs the error, shows a redacted message and sets `Handled`, so the dispatcher keeps
    /// running.
    /// </summary>
    private void OnUiException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        AppLog.Error("UI exception", e.Exception);
        MessageBox.Show(MainWindow, "Something went wrong: " +
            Redactor.Redact(e.Exception.Message) + "\n\nDetails are in the log.",
            "ZENLAVIA", MessageBoxButton.OK, MessageBoxImage.Warning);
        e.Handled = true;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _exiting = true;
        // Hiding before disposing takes the icon out of the notification area.
        if (_tray != null) { _tray.Visible = false; _tray.Dispose(); }
        try
        {
            var s = AppServices.Current;
            if (s != null)
            {
                // The wait is 180 s while recordings are active, otherwise 10 s. A timeout only
                // logs a warning and exit carries on.
                var wait = TimeSpan.FromSeconds(s.Recordings.ActiveCount > 0 ? 180 : 10);
                if (!Task.Run(async () => await s.DisposeAsync()).Wait(wait))
                    AppLog.Warn($"Shutdown did not finish within {wait.TotalSeconds:0} seconds.");
            }
        }
        catch (Exception ex) { AppLog.Error("Shutdown", ex); }
        try
        {
            // The count includes this process, so drive letters are removed only when no other
            // ZENLAVIA process is running.
            if (_dropParent != null &&
                Process.GetProcessesByName("ZENLAVIA").Length <= 1)
                Zenlavia.Transfer.SubstDrive.RemoveAllUnder(_dropParent);
        }
        catch (Exception ex) { AppLog.Warn("Drop drive letters at exit: " + ex.Message); }
        _instance?.Dispose();
        AppLog.Info("ZENLAVIA stopped");
        base.OnExit(e);
    }
}
