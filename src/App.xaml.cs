/*
 * Picks one of four start-up paths from the command line and then either exits or runs the tray
 * app. It checks "--import", then "--op", then "--render", in that order. The first one found with
 * a following value wins and exits through Shutdown without the normal UI; "--render" only uses an
 * off-screen window. Otherwise it takes a session-wide single-instance mutex and installs a UI
 * exception handler. It then builds the view model, the main window and the tray icon, and shows
 * the window unless start-minimised applies. OnExit releases the tray icon and the mutex.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using PelteLix.Services;
using PelteLix.ViewModels;
using Application = System.Windows.Application;

namespace PelteLix;

/// <summary>
/// Entry point. Starts the WPF app, single-instance protection, the tray icon, the ViewModel and
/// the main window. Supports headless command modes:
///   PelteLix.exe --import <file.conf>   import a config, then exit
///   PelteLix.exe --op <name>            run an elevated operation, then exit
///   PelteLix.exe --render <out.png>     render the UI to a PNG (design verification)
/// </summary>
public partial class App : Application
{
    private Mutex? _singleInstance;
    private TrayManager? _tray;
    private MainViewModel? _vm;
    private AppSettings _settings = new();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Settings are loaded before any argument check because every path needs them: "--op"
        // passes them to ElevatedOps.Dispatch, and the other paths pass them to MainViewModel.
        _settings = AppSettings.Load();

        // --- headless modes (no UI) ---
        int imp = Array.IndexOf(e.Args, "--import");
        // A flag counts only when a value follows it. A trailing "--import" with no path falls
        // through to the next checks, and only its first occurrence is read.
        if (imp >= 0 && imp + 1 < e.Args.Length)
        {
            var code = 0;
            try { ConfigStore.Import(e.Args[imp + 1]); }
            catch (Exception ex) { Logger.Error("import failed", ex); code = 1; }
            // The exit code tells the caller the outcome: 0 for a successful import, 1 if Import
            // threw.
            Shutdown(code);
            return;
        }

        int op = Array.IndexOf(e.Args, "--op");
        if (op >= 0 && op + 1 < e.Args.Length)
        {
            int code;
            // The operation name is lower-cased before dispatch, so "--op Foo" and "--op foo"
            // match the same way. Dispatch's return value becomes the exit code, and any exception
            // becomes 99.
            try { code = ElevatedOps.Dispatch(e.Args[op + 1].ToLowerInvariant(), _settings); }
            catch (Exception ex) { Logger.Error("elevated op crashed", ex); code = 99; }
            Shutdown(code);
            return;
        }

        int ren = Array.IndexOf(e.Args, "--render");
        if (ren >= 0 && ren + 1 < e.Args.Length)
        {
            // Headless design verification: build the UI off-screen and dump it to a PNG.
            string outPath = e.Args[ren + 1];
            var vm = new MainViewModel(_settings);
            // Placing the window at -4000,-4000 and out of the taskbar lets WPF lay out and render
            // it with nothing visible. Like the other headless paths, this returns before the
            // mutex, so it runs even while an instance is open.
            var rwin = new MainWindow(vm) { WindowStartupLocation = WindowStartupLocation.Manual, Left = -4000, Top = -4000, ShowInTaskbar = false };
            rwin.ContentRendered += (_, _) =>
            {
                // The capture waits 4.5 s after the first ContentRendered. The timer stops itself
                // on its first tick so the capture happens once.
                var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(4.5) };
                t.Tick += (_, _) =>
                {
                    t.Stop();
                    try
                    {
                        rwin.UpdateLayout();
                        // The bitmap uses 96 DPI, one pixel per layout unit, and the size is
                        // truncated to whole pixels; an ActualWidth of 920.6 gives 920 px.
                        var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(
                            (int)rwin.ActualWidth, (int)rwin.ActualHeight, 96, 96,
                            System.Windows.Media.PixelFormats.Pbgra32);
                        rtb.Render(rwin);
                        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
                        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
                        using var fs = System.IO.File.Create(outPath);
                        enc.Save(fs);
                        Logger.Info("rendered UI to " + outPath);
                    }
                    catch (Exception ex) { Logger.Error("render failed", ex); }
                    // The exit code is 0 whether or not the PNG was written; a failure shows only
                    // in the log.
                    Shutdown(0);
                };
                t.Start();
            };
            rwin.Show();
            return;
        }

        // --- single instance ---
        _singleInstance = new Mutex(true, @"Local\PelteLix.SingleInstance", out bool createdNew);
        if (!createdNew)
        {
            Logger.Info("another PelteLix instance is already running; exiting.");
            Shutdown();
            return;
        }

        // Marking the exception handled keeps the app alive after the message box, instead of
        // letting WPF terminate it.
        DispatcherUnhandledException += (_, args) =>
        {
            Logger.Error("unhandled UI exception", args.Exception);
            MessageBox.Show("PelteLix hit an unexpected error:\n\n" + args.Exception.Message,
                "PelteLix", MessageBoxButton.OK, MessageBoxImage.Warning);
            args.Handled = true;
        };

        Logger.Info("PelteLix starting (WireGuard installed: " + Paths.WireGuardInstalled + ")");

        _vm = new MainViewModel(_settings);
        var window = new MainWindow(_vm);
        _tray = new TrayManager(_vm, window);

        // Either the saved setting or a "--tray" argument starts hidden. The window is still built
        // so the tray can show it later.
        bool startMin = _settings.StartMinimized || e.Args.Contains("--tray");
        if (!startMin)
        {
            window.Show();
        }
        else
        {
            Logger.Info("started minimised to tray");
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _tray?.Dispose();
        _singleInstance?.Dispose();
        base.OnExit(e);
    }
}
