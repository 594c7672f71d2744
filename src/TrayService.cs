/*
 * Keeps a system-tray icon for a WPF window, with a context menu to reopen the window, disconnect
 * the VPN, open settings or logs, and exit. Both the menu and the exit path disconnect through the
 * optional delegate when it is given and through WireGuardHelper otherwise. Exit asks for
 * confirmation, disconnects an active tunnel first, then sets ExitRequested and shuts the
 * application down.
 */
using System;
using System.Windows;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace VpnApp;

/// <summary>Иконка в системном трее и свёртывание окна.</summary>
public sealed class TrayService : IDisposable
{
    private readonly Forms.NotifyIcon _icon;
    private readonly Window _window;
    private readonly Action _openSettings;
    private readonly Action _openLogs;
    private readonly Func<Task>? _userDisconnect;
    private bool _exitRequested;
    private bool _trayHintShown;

    public TrayService(
        Window window,
        Action openSettings,
        Action openLogs,
        Func<Task>? userDisconnect = null)
    {
        _window = window;
        _openSettings = openSettings;
        _openLogs = openLogs;
        _userDisconnect = userDisconnect;

        // Uses a clone of the loaded icon, so this NotifyIcon disposes its own instance.
        _icon = new Forms.NotifyIcon
        {
            Text = "VektorVPN",
            Icon = (Drawing.Icon)AppIcon.LoadTrayIcon().Clone(),
            Visible = true,
        };

        _icon.DoubleClick += (_, _) => ShowWindow();
        _icon.ContextMenuStrip = BuildMenu();
    }

    private Forms.ContextMenuStrip BuildMenu()
    {
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Открыть", null, (_, _) => ShowWindow());
        menu.Items.Add("Отключить VPN", null, async (_, _) => await DisconnectFromTrayAsync());
        menu.Items.Add("Настройки", null, (_, _) => { ShowWindow(); _openSettings(); });
        menu.Items.Add("Логи", null, (_, _) => { ShowWindow(); _openLogs(); });
        menu.Items.Add("-");
        menu.Items.Add("Выход", null, (_, _) => ExitApp());
        return menu;
    }

    /// <summary>
    /// Does nothing if no tunnel is running; the balloon appears only when the disconnect completes
    /// without throwing.
    /// </summary>
    private async Task DisconnectFromTrayAsync()
    {
        try
        {
            if (!WireGuardHelper.IsTunnelRunning())
                return;
            if (_userDisconnect is not null)
                await _userDisconnect();
            else
                await WireGuardHelper.DisconnectAsync();
            _icon.ShowBalloonTip(2000, "VektorVPN", "VPN отключён", Forms.ToolTipIcon.Info);
        }
        catch (Exception ex)
        {
            AppLog.Warn("Отключение: " + ex.Message);
        }
    }

    /// <summary>
    /// The balloon hint appears at most once per instance, however often the window is hidden.
    /// </summary>
    public void HideToTray(bool showHint = true)
    {
        _window.Hide();
        if (showHint && !_trayHintShown)
        {
            _trayHintShown = true;
            _icon.ShowBalloonTip(2500, "VektorVPN", "Свёрнуто в трей. Дважды кликните по иконке, чтобы открыть.", Forms.ToolTipIcon.Info);
        }
    }

    public void ShowWindow()
    {
        _window.Show();
        _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    /// <summary>
    /// async void because it runs from a menu click; the tunnel state is read once before the
    /// prompt and decides both the wording and whether to disconnect.
    /// </summary>
    public async void ExitApp()
    {
        var tunnelActive = WireGuardHelper.IsTunnelRunning();
        var confirm = MessageBox.Show(
            tunnelActive
                ? "Разорвать VPN-соединение и выйти из VektorVPN?"
                : "Выйти из VektorVPN?",
            "VektorVPN",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes)
            return;

        if (tunnelActive)
        {
            try
            {
                if (_userDisconnect is not null)
                    await _userDisconnect();
                else
                    await WireGuardHelper.DisconnectAsync();
            }
            catch (Exception ex)
            {
                // After a failed disconnect the user is asked again, and answering No leaves the
                // app running with its tray icon.
                AppLog.Warn("Отключение при выходе: " + ex.Message);
                if (MessageBox.Show(
                        "VPN не отключился. Всё равно выйти?",
                        "VektorVPN",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
            }
        }

        // Set before Shutdown so code reacting to the shutdown reads ExitRequested as true.
        _exitRequested = true;
        _icon.Visible = false;
        System.Windows.Application.Current.Shutdown();
    }

    public bool ExitRequested => _exitRequested;

    public void SetStatus(string text)
    {
        // Keeps at most the first 63 characters, so a 70-character status loses its last 7.
        _icon.Text = text.Length > 63 ? text[..63] : text;
    }

    public void Dispose()
    {
        // Hides the icon before disposing so it leaves the tray.
        _icon.Visible = false;
        _icon.Dispose();
    }
}
