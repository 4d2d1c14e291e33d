/*
 * A WPF application that shows the main window at startup and puts a Windows Forms
 * notification-area icon beside it. The tray menu items call the window's tray methods to open
 * tasks, sync, show devices, connect or check for updates. Devices, Connect and Open bring the
 * window forward first. Exit shuts the application down. Each time the menu opens, the Sync now
 * and Devices items are enabled from window.CanSyncFromTray and the tooltip is refreshed. On exit
 * the icon is hidden and disposed.
 */
using System.Windows;
using Forms = System.Windows.Forms;

namespace Taskly.Windows;

public partial class App : Application
{
    Forms.NotifyIcon? _trayIcon;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var window = new MainWindow();
        MainWindow = window;
        window.Show();
        _trayIcon = CreateTrayIcon(window);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_trayIcon is not null)
        {
            // Setting Visible to false before disposing removes the icon from the notification
            // area at exit.
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
        }
        base.OnExit(e);
    }

    Forms.NotifyIcon CreateTrayIcon(MainWindow window)
    {
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Open", null, (_, _) => Open(window));
        // Sync now and Devices are kept in variables so the Opening handler can enable or disable
        // them; no other item is disabled here.
        var sync = menu.Items.Add("Sync now", null, async (_, _) => await window.SyncFromTrayAsync());
        var devices = menu.Items.Add("Devices", null, async (_, _) =>
        {
            BringForward(window);
            await window.ShowDevicesFromTrayAsync();
        });
        menu.Items.Add("Connect", null, async (_, _) =>
        {
            BringForward(window);
            await window.ShowConnectFromTrayAsync();
        });
        menu.Items.Add("Check for updates", null, async (_, _) => await window.CheckUpdatesFromTrayAsync());
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => Shutdown());

        // The tooltip is set here and refreshed only when the menu opens, so between openings it
        // can lag the window's status.
        var icon = new Forms.NotifyIcon { Icon = System.Drawing.SystemIcons.Application, ContextMenuStrip = menu, Text = TrayText(window), Visible = true };
        menu.Opening += (_, _) =>
        {
            // The chained assignment gives both items the same enabled state.
            sync.Enabled = devices.Enabled = window.CanSyncFromTray;
            icon.Text = TrayText(window);
        };
        icon.DoubleClick += (_, _) => Open(window);
        return icon;
    }

    static void Open(MainWindow window)
    {
        BringForward(window);
        window.ShowTasksFromTray();
    }

    /// <summary>
    /// Show does not restore a minimized window, so the state is set back to Normal before Activate
    /// brings it to the front.
    /// </summary>
    static void BringForward(Window window)
    {
        window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }

    /// <summary>
    /// The tray tooltip holds at most 63 characters.
    /// </summary>
    static string TrayText(MainWindow window) => window.TrayStatusText is { Length: > 63 } text ? text[..63] : window.TrayStatusText;
}
