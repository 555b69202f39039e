/*
 * Shows the tunnel state as a notification-area icon with a small menu. The icon and menu act on
 * the shared view model and main window. Three state icons come from embedded assets, with the
 * generic application icon as fallback. StateChanged events swap the icon, tooltip and toggle
 * label, and Notify events become balloon tips. "Open" and double-click restore the hidden window.
 * "Exit" performs the real application shutdown, since closing the window only hides it.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Forms;
using PelteLix.Services;
using PelteLix.ViewModels;
using WinApp = System.Windows.Application;
using WinForms = System.Windows.Forms;

namespace PelteLix;

/// <summary>
/// Owns the tray icon + context menu.
/// </summary>
public sealed class TrayManager : IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly MainViewModel _vm;
    private readonly Window _window;
    private readonly WinForms.ToolStripMenuItem _toggleItem;
    /// <summary>
    /// All three icons are loaded once, swapped by OnState, and released in Dispose.
    /// </summary>
    private readonly Icon _connected, _disconnected, _connecting;

    public TrayManager(MainViewModel vm, Window window)
    {
        _vm = vm;
        _window = window;

        _connected = LoadIcon("tray-connected.ico");
        _disconnected = LoadIcon("tray-disconnected.ico");
        _connecting = LoadIcon("tray-connecting.ico");

        var menu = new WinForms.ContextMenuStrip();
        // The toggle item runs the view model's ToggleCommand; OnState rewrites its label to match
        // the state.
        _toggleItem = new WinForms.ToolStripMenuItem("Connect", null, (_, _) => _vm.ToggleCommand.Execute(null));
        menu.Items.Add(_toggleItem);
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add(new WinForms.ToolStripMenuItem("Open PelteLix", null, (_, _) => ShowWindow()));
        menu.Items.Add(new WinForms.ToolStripMenuItem("Exit", null, (_, _) => ExitApp()));

        _icon = new NotifyIcon
        {
            Icon = _disconnected,
            Text = "PelteLix — Disconnected",
            Visible = true,
            ContextMenuStrip = menu
        };
        _icon.DoubleClick += (_, _) => ShowWindow();

        _vm.StateChanged += OnState;
        _vm.Notify += OnNotify;
        // Calling OnState with Unknown gives the starting disconnected look through the default
        // arm.
        OnState(TunnelStatus.Unknown);
    }

    private void OnState(TunnelStatus s)
    {
        // Only Running, Starting and Stopping get their own look. Unknown and any other status
        // show as disconnected with a "Connect" label.
        var (icon, tip, toggle) = s switch
        {
            TunnelStatus.Running  => (_connected, $"PelteLix — Connected (exit {_vm.ExpectedExitIp})", "Disconnect"),
            TunnelStatus.Starting => (_connecting, "PelteLix — Connecting…", "Connecting…"),
            TunnelStatus.Stopping => (_connecting, "PelteLix — Disconnecting…", "Disconnecting…"),
            _                     => (_disconnected, "PelteLix — Disconnected", "Connect")
        };
        _icon.Icon = icon;
        // The tooltip keeps only its first 63 characters, so a long exit address in the Running
        // text is cut off.
        _icon.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;
        _toggleItem.Text = toggle;
    }

    private void OnNotify(string title, string message)
    {
        // Balloon failures are swallowed so a notification problem never reaches the code raising
        // Notify.
        try
        {
            _icon.BalloonTipTitle = title;
            _icon.BalloonTipText = message;
            _icon.ShowBalloonTip(4000);
        }
        catch { }
    }

    private void ShowWindow()
    {
        _window.Show();
        if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
        _window.Activate();
        // Setting Topmost and then clearing it lifts the window above others without leaving it
        // pinned on top.
        _window.Topmost = true;   // bring to front once
        _window.Topmost = false;
    }

    private void ExitApp()
    {
        // The icon is hidden before shutdown so it does not linger in the notification area;
        // App.OnExit then disposes it.
        _icon.Visible = false;
        WinApp.Current.Shutdown(0);
    }

    /// <summary>
    /// A missing asset or unreadable icon data returns SystemIcons.Application instead of throwing.
    /// </summary>
    private static Icon LoadIcon(string file)
    {
        try
        {
            using var s = EmbeddedAssets.Open(file);
            if (s is not null) return new Icon(s);
        }
        catch { }
        return SystemIcons.Application;
    }

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
        _connected.Dispose();
        _disconnected.Dispose();
        _connecting.Dispose();
    }
}
