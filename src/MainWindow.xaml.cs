/*
 * Runs the main window of a desktop VPN client. It switches between a compact login panel and a
 * sidebar-driven main panel, connects and disconnects the tunnel through VpnSession, shows
 * subscription and payment state from the API, and edits the persisted AppSettings. Startup is
 * split between the constructor, which builds the timers and wiring, and the Loaded handler, which
 * fills texts, tries a saved token and fetches public info. Three DispatcherTimers keep the UI
 * live: a 2 s status tick that watches for a lost tunnel and redraws, a 1 s traffic tick, and a 3
 * s payment poll started after an unconfirmed checkout. Shared flags such as _isConnecting,
 * _wasConnected and _subscriptionActive coordinate these paths, and a null _api marks the
 * logged-out state that most handlers check first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using WpfBrush = System.Windows.Media.Brush;
using Path = System.IO.Path;

namespace VpnApp;

public partial class MainWindow
{
    /// <summary>
    /// Static brushes for the connect indicator and status text: Purple for idle, Green for
    /// connected, Orange for connecting, reconnecting and kill-switch states.
    /// </summary>
    private static readonly SolidColorBrush Purple = new(Color.FromRgb(108, 92, 231));
    private static readonly SolidColorBrush Green = new(Color.FromRgb(0, 184, 148));
    private static readonly SolidColorBrush Orange = new(Color.FromRgb(253, 203, 110));
    /// <summary>
    /// Loaded once per window. The same instance is mutated by SaveSettings_Click and
    /// RefineLanguageFromIpAsync and is passed to VpnSession, KillSwitch and WireGuardHelper.
    /// Changes reach disk only when Save is called.
    /// </summary>
    private readonly AppSettings _settings = AppSettings.Load();
    private readonly DispatcherTimer _statusTimer;
    private readonly DispatcherTimer _paymentPollTimer;
    /// <summary>
    /// Null means no authenticated session. AuthAsync and LoadSavedSessionAsync set it, and
    /// RefreshUserAsync, logout and account deletion dispose it and set it back to null.
    /// </summary>
    private ApiClient? _api;
    private string? _token;
    private TrayService? _tray;
    /// <summary>
    /// Cached result of VpnSession.IsRunning, refreshed only by UpdateConnectionUi. The server
    /// selection handlers and UpdatePublicIpAsync read it.
    /// </summary>
    private bool _isConnected;
    /// <summary>
    /// True while a user connect or disconnect, or an automatic reconnect, is in progress. While it
    /// is set, MonitorConnection and UpdateConnectionUi do nothing, and ConnectToggle_Click and
    /// PerformReconnectAsync refuse to start a second operation.
    /// </summary>
    private bool _isConnecting;
    /// <summary>
    /// Payment-poll state. _paymentPollCount counts 3 s ticks since StartPaymentPolling, and
    /// _paymentPolling decides whether PaymentHintText stays visible when the buttons are rebuilt.
    /// </summary>
    private bool _paymentPolling;
    private int _paymentPollCount;
    private bool _paymentEnabled;
    private bool _devActivateAvailable;
    /// <summary>
    /// Provider string from the last GetSubscriptionAsync call. UpdateSubscriptionButtons and
    /// UpdatePaymentButtonsAsync compare it with "stripe" and "yookassa" to pick the buttons shown
    /// for an active subscription.
    /// </summary>
    private string? _paymentProvider;
    private SubscriptionInfo? _subscriptionInfo;
    private string? _siteUrl;
    private string? _currentIp;
    /// <summary>
    /// Last public info received. LoadPlansUiAsync, BuyPlanAsync and LoadSettingsUi reuse it
    /// instead of fetching it again.
    /// </summary>
    private PublicInfo? _publicInfo;
    private readonly TrafficMonitor _trafficMonitor = new();
    private readonly DispatcherTimer _trafficTimer;
    /// <summary>
    /// Records that the tunnel was seen running. MonitorConnection uses it so a drop is handled
    /// once, not on every tick while the tunnel stays down.
    /// </summary>
    private bool _wasConnected;
    /// <summary>
    /// Set only in ShowMainPanelAsync, from the user's SubscriptionStatus being "active". Connect,
    /// reconnect and port forwarding are gated on it.
    /// </summary>
    private bool _subscriptionActive;
    private UserInfo? _currentUser;
    private readonly ReconnectService _reconnect = new();
    /// <summary>
    /// Selects which log stream RefreshLogsUi shows. It changes with the log tabs and starts on the
    /// app log.
    /// </summary>
    private LogChannel _logChannel = LogChannel.App;

    public MainWindow()
    {
        InitializeComponent();
        // Only "en" and "ru" are accepted as languages. Any other stored value falls back to "ru"
        // for this session without being written back. An unknown theme is normalised to "dark" in
        // memory.
        Strings.Language = _settings.Language is "en" or "ru" ? _settings.Language : "ru";
        if (_settings.Theme is not ("light" or "dark"))
            _settings.Theme = "dark";

        // The window stays fully transparent until ContentRendered fires, so it first becomes
        // visible after its content has been drawn once.
        Opacity = 0;
        ContentRendered += (_, _) => Opacity = 1;

        // Every 2 s, checks for a dropped tunnel and then redraws the connection and traffic
        // panels. It runs only while the main panel is shown, because ShowMainPanelAsync starts it
        // and ShowLoginPanel stops it.
        _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _statusTimer.Tick += (_, _) =>
        {
            MonitorConnection();
            UpdateConnectionUi();
            UpdateTrafficPanel();
        };

        // The 1 s traffic tick refreshes speeds more often than the status tick. Both call
        // UpdateTrafficPanel, so while both run the panel is refreshed from each.
        _trafficTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _trafficTimer.Tick += (_, _) => UpdateTrafficPanel();
        _paymentPollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _paymentPollTimer.Tick += PaymentPollTimer_Tick;
        // The window always starts in the login layout. The saved-session check in Loaded switches
        // to the main panel if the stored token still works.
        ShowLoginPanel();
        AppIcon.ApplyToWindow(this);
        var icon = AppIcon.LoadBitmapFrame();
        if (icon is not null)
        {
            SidebarLogo.Source = icon;
            AboutLogo.Source = icon;
        }

        Title = "VektorVPN";
        AppLog.Info($"VektorVPN v{AppInfo.Version} запущен");
        _settings.ApplyAutostart();
        // Calls KillSwitch.Disable on every start, before this window brings up any tunnel.
        KillSwitch.Disable();

        // The tray gets callbacks to open the settings page, open the logs page, and disconnect
        // through the same path as the user's own disconnect.
        _tray = new TrayService(this,
            () => ShowPage("settings"),
            () => ShowPage("logs"),
            UserDisconnectVpnAsync);

        // ReconnectService decides when to retry and calls back into PerformReconnectAsync to do
        // the connect. Network change events enter through OnReconnectTriggerAsync with the reason
        // text.
        _reconnect.ReconnectRequested += PerformReconnectAsync;
        ReconnectService.RegisterNetworkEvents(() => OnReconnectTriggerAsync("сеть"));

        // Order in this handler: static texts, then localization and theme, then the settings
        // form, then log and single-instance listeners, then the session and update checks.
        // LoadSavedSessionAsync is async void and is not awaited, so it runs alongside the
        // geo-language and public-info requests awaited after it.
        Loaded += async (_, _) =>
        {
            VersionText.Text = "v" + AppInfo.Version;
            LoginVersionText.Text = "v" + AppInfo.Version;
            AboutVersionText.Text = Strings.Format("about.version", AppInfo.Version);
            AboutWireGuardText.Text = Strings.Get(WireGuardHelper.IsWireGuardAvailable() ? "about.wg_ok" : "about.wg_missing");
            AboutLogText.Text = AppLog.LogDirectory;
            SettingsVersionBlock.Text = "VektorVPN v" + AppInfo.Version;
            SettingsLogPathBlock.Text = AppLog.LogDirectory;
            ApplyLocalization();
            AppTheme.Apply(this, _settings);
            LoadSettingsUi();
            AppLog.Changed += OnLogChanged;

            // A show request from a second instance can arrive off the UI thread, so it is
            // marshalled with Dispatcher.Invoke before the tray restores the window.
            SingleInstance.ListenForShow(() =>
            {
                Dispatcher.Invoke(() => _tray?.ShowWindow());
            });

            if (_settings.StartMinimized)
            {
                Hide();
                AppLog.Info("Запуск свёрнутым в трей");
            }

            LoadSavedSessionAsync();
            CheckWireGuardBundle();
            UpdateConnectionUi();
            await RefineLanguageFromIpAsync();
            await CheckUpdatesAndPaymentAsync();
        };
    }

    /// <summary>
    /// Changes the language from the IP location only on the first run, or while the language is
    /// still marked automatic; a manual choice in settings clears that mark. Results other than
    /// "en" or "ru", or equal to the current language, are ignored. Any failure leaves the current
    /// language untouched.
    /// </summary>
    private async Task RefineLanguageFromIpAsync()
    {
        if (!AppSettings.IsFirstRun && !_settings.LanguageAuto)
            return;

        try
        {
            var detected = await LocaleService.DetectFromIpAsync();
            if (detected is not ("en" or "ru") || detected == _settings.Language)
                return;

            _settings.Language = detected;
            _settings.LanguageAuto = true;
            _settings.Save();
            Strings.Language = detected;
            ApplyLocalization();
            AppLog.Info("Language auto: " + detected + " (geo IP)");
        }
        catch
        {
            // offline — keep existing
        }
    }

    private void NavHome_Click(object sender, RoutedEventArgs e) => ShowPage("home");
    private void NavServers_Click(object sender, RoutedEventArgs e) => ShowPage("servers");
    private void NavAbout_Click(object sender, RoutedEventArgs e) => ShowPage("about");
    private void NavSettings_Click(object sender, RoutedEventArgs e) => ShowPage("settings");
    private void NavLogs_Click(object sender, RoutedEventArgs e) => ShowPage("logs");

    private void NavPlans_Click(object sender, RoutedEventArgs e) => ShowPage("plans");
    private void NavHelp_Click(object sender, RoutedEventArgs e) => ShowPage("help");

    /// <summary>
    /// Writes every localized caption from Strings for the current language. It runs at load, after
    /// geo detection and after saving settings. It ends by rebuilding the subscription card and
    /// connection status, because those texts are also built from Strings.
    /// </summary>
    private void ApplyLocalization()
    {
        NavAccountSection.Text = Strings.Get("nav.account");
        NavGeneralSection.Text = Strings.Get("nav.general");
        NavHelpSection.Text = Strings.Get("nav.help");
        NavHomeBtn.Content = Strings.Get("nav.home");
        NavPlansBtn.Content = Strings.Get("nav.plans");
        NavSettingsBtn.Content = Strings.Get("nav.settings");
        NavServersBtn.Content = Strings.Get("nav.servers");
        NavLogsBtn.Content = Strings.Get("nav.logs");
        NavAboutBtn.Content = Strings.Get("nav.about");
        NavHelpBtn.Content = Strings.Get("nav.support");
        LogoutBtn.Content = Strings.Get("nav.logout");
        ConnectionLabelText.Text = Strings.Get("panel.connection");
        TrafficLabelText.Text = Strings.Get("panel.traffic");
        SessionLabelText.Text = Strings.Get("panel.session");
        RefreshSubBtnHome.ToolTip = Strings.Get("sub.refresh_tooltip");
        LoginTitleText.Text = Strings.Get("login.title");
        LoginEmailLabel.Text = Strings.Get("login.email");
        LoginPasswordLabel.Text = Strings.Get("login.password");
        OtpLabel.Text = Strings.Get("login.otp");
        LoginBtn.Content = Strings.Get("login.submit");
        RegisterBtn.Content = Strings.Get("login.register");
        PlansTitleText.Text = Strings.Get("plans.title");
        PlansCaptionText.Text = Strings.Get("plans.caption");
        Plan1TitleText.Text = Strings.Get("plans.month");
        PlanYearTitleText.Text = Strings.Get("plans.year");
        Plan2YearTitleText.Text = Strings.Get("plans.two_years");
        PlanPopularText.Text = Strings.Get("plans.popular");
        Plan1BuyBtn.Content = Strings.Get("plans.soon");
        PlanYearBuyBtn.Content = Strings.Get("plans.soon");
        Plan2YearBuyBtn.Content = Strings.Get("plans.soon");
        PlansIncludesTitleText.Text = Strings.Get("plans.includes");
        PlansFeaturesText.Text = Strings.Get("plans.features");
        PaymentMethodsTitleText.Text = Strings.Get("plans.payment_methods");
        RefreshSubBtn.Content = Strings.Get("plans.refresh_paid");
        ManageSubBtn.Content = Strings.Get("plans.manage_stripe");
        PaymentHintText.Text = Strings.Get("sub.payment_hint");
        HelpTitleText.Text = Strings.Get("help.title");
        OpenSiteBtn.Content = Strings.Get("help.open_site");
        OpenFaqBtn.Content = Strings.Get("help.faq");
        OpenSupportBtn.Content = Strings.Get("help.contact");
        HelpQuickTitleText.Text = Strings.Get("help.quick");
        HelpAdminTitleText.Text = Strings.Get("help.admin_title");
        HelpAdminBodyText.Text = Strings.Get("help.admin_body");
        HelpConnectTitleText.Text = Strings.Get("help.connect_title");
        HelpConnectBodyText.Text = Strings.Get("help.connect_body");
        HelpServerTitleText.Text = Strings.Get("help.server_title");
        HelpServerBodyText.Text = Strings.Get("help.server_body");
        OpenPrivacyBtn.Content = Strings.Get("help.privacy");
        OpenTermsBtn.Content = Strings.Get("help.terms");
        OpenRequisitesBtn.Content = Strings.Get("help.requisites");
        ServersTitleText.Text = Strings.Get("servers.title");
        ServersEmptyText.Text = Strings.Get("server.empty");
        ServersHintText.Text = Strings.Get("servers.hint");
        AboutVersionText.Text = Strings.Format("about.version", AppInfo.Version);
        AboutWireGuardText.Text = Strings.Get(WireGuardHelper.IsWireGuardAvailable() ? "about.wg_ok" : "about.wg_missing");
        CheckUpdatesBtn.Content = Strings.Get("about.check_updates");
        OpenLogsFolderAboutBtn.Content = Strings.Get("about.logs_folder");
        AboutHelpBtn.Content = Strings.Get("about.help");
        SettingsTitleText.Text = Strings.Get("settings.title");
        AppearanceSectionText.Text = Strings.Get("settings.appearance");
        LanguageLabelText.Text = Strings.Get("settings.language");
        ThemeLabelText.Text = Strings.Get("settings.theme");
        GeneralSectionText.Text = Strings.Get("settings.general");
        SecuritySectionText.Text = Strings.Get("settings.security");
        ProtocolLabelText.Text = Strings.Get("settings.protocol");
        PortForwardSectionText.Text = Strings.Get("settings.port_forward");
        AddPortForwardBtn.Content = Strings.Get("settings.port_add");
        RefreshPortForwardsBtn.Content = Strings.Get("settings.port_refresh");
        Account2FaSectionText.Text = Strings.Get("settings.account_2fa");
        Setup2FaBtn.Content = Strings.Get("settings.2fa_setup");
        Confirm2FaBtn.Content = Strings.Get("settings.2fa_confirm");
        Disable2FaBtn.Content = Strings.Get("settings.2fa_disable");
        DeleteAccountBtn.Content = Strings.Get("settings.delete_account");
        BehaviorSectionText.Text = Strings.Get("settings.behavior");
        SettingsServersSectionText.Text = Strings.Get("settings.servers_section");
        ChooseServerBtn.Content = Strings.Get("settings.choose_server");
        SettingsAboutSectionText.Text = Strings.Get("settings.about_section");
        SaveSettingsBtn.Content = Strings.Get("settings.save");
        AutostartBox.Content = Strings.Get("settings.autostart");
        StartMinimizedBox.Content = Strings.Get("settings.start_min");
        TrayCloseBox.Content = Strings.Get("settings.tray");
        CheckIpBox.Content = Strings.Get("settings.check_ip");
        AutoUpdateBox.Content = Strings.Get("settings.autoupdate");
        KillSwitchBox.Content = Strings.Get("settings.killswitch");
        AutoReconnectBox.Content = Strings.Get("settings.autoreconnect");
        AutoBestServerBox.Content = Strings.Get("settings.autobest");
        SplitTunnelBox.Content = Strings.Get("settings.split");
        FullTunnelBox.Content = Strings.Get("settings.full_tunnel");
        BlockIpv6Box.Content = Strings.Get("settings.ipv6");
        CheckDnsBox.Content = Strings.Get("settings.dns");
        LogsTitleText.Text = Strings.Get("logs.title");
        RefreshLogsBtn.Content = Strings.Get("logs.refresh");
        ReportLogsBtn.Content = Strings.Get("logs.report");
        OpenLogsFolderLogsBtn.Content = Strings.Get("logs.folder");
        LogTabApp.Header = Strings.Get("logs.tab.app");
        LogTabTunnel.Header = Strings.Get("logs.tab.tunnel");
        LogTabService.Header = Strings.Get("logs.tab.service");
        ActivateBtnHome.Content = Strings.Get("sub.activate");
        ActivateBtn.Content = Strings.Get("sub.activate");
        // The theme combo is read by position: index 0 is the dark option and index 1 is the light
        // one. Their Tags, used by SelectComboByTag and SaveSettings_Click, stay as they are.
        if (ThemeCombo.Items.Count >= 2)
        {
            if (ThemeCombo.Items[0] is ComboBoxItem dark)
                dark.Content = Strings.Get("settings.theme.dark");
            if (ThemeCombo.Items[1] is ComboBoxItem light)
                light.Content = Strings.Get("settings.theme.light");
        }
        if (_currentUser is not null)
            UpdateSubscriptionCard(_currentUser);
        UpdateConnectionUi();
    }

    /// <summary>
    /// Selects the first ComboBoxItem whose Tag string equals the given tag. If none matches, the
    /// current selection is left as it is.
    /// </summary>
    private static void SelectComboByTag(ComboBox combo, string tag)
    {
        foreach (var item in combo.Items)
        {
            if (item is ComboBoxItem cbi && (string?)cbi.Tag == tag)
            {
                combo.SelectedItem = cbi;
                return;
            }
        }
    }

    /// <summary>
    /// Shows exactly one page by key and marks its nav button; an unknown key collapses every page.
    /// Opening "settings" reloads the form from _settings, so unsaved edits are lost, and fetches
    /// port forwards. Opening "logs" or "plans" refreshes those pages. The async loads are
    /// fire-and-forget.
    /// </summary>
    private void ShowPage(string page)
    {
        HomePage.Visibility = page == "home" ? Visibility.Visible : Visibility.Collapsed;
        ServersPage.Visibility = page == "servers" ? Visibility.Visible : Visibility.Collapsed;
        PlansPage.Visibility = page == "plans" ? Visibility.Visible : Visibility.Collapsed;
        SettingsPage.Visibility = page == "settings" ? Visibility.Visible : Visibility.Collapsed;
        LogsPage.Visibility = page == "logs" ? Visibility.Visible : Visibility.Collapsed;
        AboutPage.Visibility = page == "about" ? Visibility.Visible : Visibility.Collapsed;
        HelpPage.Visibility = page == "help" ? Visibility.Visible : Visibility.Collapsed;

        SetActiveNav(NavHomeBtn, page == "home");
        SetActiveNav(NavPlansBtn, page == "plans");
        SetActiveNav(NavServersBtn, page == "servers");
        SetActiveNav(NavSettingsBtn, page == "settings");
        SetActiveNav(NavLogsBtn, page == "logs");
        SetActiveNav(NavAboutBtn, page == "about");
        SetActiveNav(NavHelpBtn, page == "help");

        if (page == "settings")
        {
            LoadSettingsUi();
            _ = LoadPortForwardsAsync();
        }

        if (page == "logs")
            RefreshLogsUi();

        if (page == "plans")
            _ = LoadPlansUiAsync();
    }

    /// <summary>
    /// Detects a tunnel that dropped without the user asking. Example: one tick sees the tunnel
    /// running and sets _wasConnected; the next tick sees it down while ReconnectService still
    /// wants a connection, so the loss is reported once and _wasConnected is cleared, and later
    /// ticks return early. The kill switch is engaged only if the setting is on, it is allowed and
    /// not already active. Auto-reconnect runs fire-and-forget.
    /// </summary>
    private void MonitorConnection()
    {
        // A connect or disconnect in progress briefly shows the tunnel as not running, which must
        // not count as a drop.
        if (_isConnecting)
            return;

        var running = VpnSession.IsRunning(_settings);
        if (running)
        {
            _wasConnected = true;
            return;
        }

        if (!_wasConnected || !_reconnect.WantConnected || _reconnect.IntentionalDisconnect)
            return;

        _wasConnected = false;
        _reconnect.OnConnectionLost();

        if (_settings.KillSwitch && KillSwitch.Allowed && !KillSwitch.IsActive)
            KillSwitch.Enable(_settings.SplitTunnelLocal);

        if (_settings.AutoReconnect)
            _ = _reconnect.TryReconnectAsync("обрыв туннеля");
    }

    /// <summary>
    /// Network events can fire on any thread, so the check runs on the dispatcher. The settings and
    /// the wish to stay connected are read again there, at run time rather than when the event was
    /// raised.
    /// </summary>
    private Task OnReconnectTriggerAsync(string reason) =>
        Dispatcher.InvokeAsync(async () =>
        {
            if (!_settings.AutoReconnect || !_reconnect.WantConnected)
                return;
            await _reconnect.TryReconnectAsync(reason);
        }).Task;

    /// <summary>
    /// Callback from ReconnectService. It does nothing without a session, during another connect,
    /// or without an active subscription. It reconnects to the server selected in ServerCombo, or
    /// server id 1 when nothing is selected. Unwrap makes the returned task follow the whole async
    /// body, so the caller awaits the reconnect itself. A failure is only logged as a warning, and
    /// the finally block redraws the status.
    /// </summary>
    private Task PerformReconnectAsync()
    {
        if (_api is null || _isConnecting || !IsSubscriptionActive())
            return Task.CompletedTask;

        return Dispatcher.InvokeAsync(async () =>
        {
            // Setting the flag first stops the 2 s tick from treating the brief gap during
            // reconnect as a new drop, and keeps the orange text from being overwritten.
            _isConnecting = true;
            StatusText.Text = Strings.Get("status.reconnecting");
            StatusText.Foreground = Orange;
            try
            {
                var serverId = (ServerCombo.SelectedValue as int?) ?? 1;
                await VpnSession.ConnectAsync(_api, _settings, serverId);
                _trafficMonitor.OnConnected();
                _reconnect.ResetAfterUserConnect();
                _wasConnected = true;
                AppLog.Info("VPN переподключён");
                if (_settings.CheckPublicIp)
                    await UpdatePublicIpAsync();
                var dns = VpnSession.DnsStatus(_settings);
                if (dns is not null)
                    AppLog.Info(dns);
            }
            catch (Exception ex)
            {
                AppLog.Warn("Переподключение: " + ex.Message);
            }
            finally
            {
                _isConnecting = false;
                UpdateConnectionUi();
            }
        }).Task.Unwrap();
    }

    /// <summary>
    /// The active state is carried only in Tag, as the string "active" or null.
    /// </summary>
    private static void SetActiveNav(Button button, bool active) =>
        button.Tag = active ? "active" : null;

    /// <summary>
    /// A close proceeds only when the tray reports that exit was requested; then the tray is
    /// disposed and the close continues. Any other close, such as the title-bar button, is
    /// cancelled and handed to the tray's ExitApp. With no tray, the close is simply cancelled.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (_tray is not null && _tray.ExitRequested)
        {
            _tray.Dispose();
            base.OnClosing(e);
            return;
        }

        e.Cancel = true;
        _tray?.ExitApp();
    }

    /// <summary>
    /// Minimizing hides the window to the tray only when MinimizeToTrayOnClose is on. Otherwise it
    /// stays an ordinary minimized window.
    /// </summary>
    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        if (WindowState == WindowState.Minimized && _tray is not null && _settings.MinimizeToTrayOnClose)
            _tray.HideToTray(false);
    }

    /// <summary>
    /// Uses the static GetPublicInfoAsync, so it works before login. A blank SiteUrl is stored as
    /// null so SiteBase uses its fallback. The update prompt runs only when enabled. The payment
    /// buttons are refreshed on both success and failure, but that refresh returns at once while
    /// _api is null, so before login only the fields are recorded.
    /// </summary>
    private async Task CheckUpdatesAndPaymentAsync()
    {
        try
        {
            var info = await ApiConnection.GetPublicInfoAsync();
            _publicInfo = info;
            _paymentEnabled = info.PaymentEnabled;
            _devActivateAvailable = info.DevActivateAvailable;
            _siteUrl = string.IsNullOrWhiteSpace(info.SiteUrl) ? null : info.SiteUrl;

            if (_settings.CheckUpdatesOnStart)
            {
                var updater = new UpdateService();
                await updater.CheckAndPromptAsync(info, msg => StatusText.Text = msg);
            }

            await UpdatePaymentButtonsAsync();
        }
        catch
        {
            await UpdatePaymentButtonsAsync();
        }
    }

    /// <summary>
    /// Polls the account every 3 s after an unconfirmed checkout. After 40 ticks, about 120 s,
    /// polling stops quietly. Example: on the 5th tick without activation, the hint shows 5 × 3 =
    /// 15 as the seconds waited. Once the status is "active", polling stops and the main panel is
    /// rebuilt with the new user. A failed request is ignored, but it still uses up one of the 40
    /// ticks.
    /// </summary>
    private async void PaymentPollTimer_Tick(object? sender, EventArgs e)
    {
        if (_api is null)
            return;

        _paymentPollCount++;
        if (_paymentPollCount > 40)
        {
            StopPaymentPolling();
            return;
        }

        try
        {
            var user = await _api.GetMeAsync();
            if (user.SubscriptionStatus == "active")
            {
                StopPaymentPolling();
                await ShowMainPanelAsync(user);
                ErrorText.Text = Strings.Get("sub.activated");
                return;
            }

            PaymentHintText.Text = Strings.Format("sub.payment_waiting", _paymentPollCount * 3);
        }
        catch
        {
            // network hiccup during polling
        }
    }

    /// <summary>
    /// Resets the counter so each checkout gets a full 40-tick budget. It also shows the hint and
    /// the manual refresh button while waiting.
    /// </summary>
    private void StartPaymentPolling()
    {
        _paymentPollCount = 0;
        _paymentPolling = true;
        PaymentHintText.Visibility = Visibility.Visible;
        PaymentHintText.Text = Strings.Get("sub.payment_hint");
        RefreshSubBtn.Visibility = Visibility.Visible;
        _paymentPollTimer.Start();
    }

    /// <summary>
    /// Stops the timer and hides the hint. RefreshSubBtn's visibility is left to the button-update
    /// methods.
    /// </summary>
    private void StopPaymentPolling()
    {
        _paymentPolling = false;
        _paymentPollTimer.Stop();
        PaymentHintText.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Warns in ErrorText when the bundled WireGuard is not found. Nothing else is blocked here.
    /// </summary>
    private void CheckWireGuardBundle()
    {
        if (WireGuardHelper.IsWireGuardAvailable())
            return;
        ErrorText.Text = Strings.Get("error.wg_bundle");
    }

    /// <summary>
    /// Restores a session from the token file that AuthAsync writes. If the client cannot be
    /// created, only the in-memory token is dropped. A rejected token is handled inside
    /// RefreshUserAsync, which returns to the login panel with the error. This method is async void
    /// and runs unawaited from Loaded.
    /// </summary>
    private async void LoadSavedSessionAsync()
    {
        var tokenPath = Path.Combine(WireGuardHelper.ConfigDirectory, "token.txt");
        if (!File.Exists(tokenPath))
            return;

        _token = File.ReadAllText(tokenPath).Trim();
        try
        {
            _api = await ApiConnection.CreateAsync();
            _api.SetToken(_token);
            await RefreshUserAsync();
        }
        catch
        {
            _token = null;
        }
    }

    /// <summary>
    /// Loads the current user and rebuilds the main panel. Any failure of GetMeAsync, including an
    /// invalid token, ends the session: the token is cleared, the client is disposed and set to
    /// null, and the login panel shows the exception message. Checkout, activation and manual
    /// refresh all depend on this to update _subscriptionActive.
    /// </summary>
    private async Task RefreshUserAsync()
    {
        if (_api is null)
            return;
        try
        {
            var user = await _api.GetMeAsync();
            await ShowMainPanelAsync(user);
            ErrorText.Text = "";
        }
        catch (Exception ex)
        {
            _token = null;
            _api?.Dispose();
            _api = null;
            ShowLoginPanel();
            ErrorText.Text = ex.Message;
        }
    }

    /// <summary>
    /// Switches to the compact login layout. It stops both UI timers, hides the sidebar and header,
    /// and collapses the sidebar column to zero width. The fixed size limits apply only in the
    /// Normal window state, so a maximized window is not resized. Height NaN with SizeToContent
    /// lets the height follow the content between 420 and 520.
    /// </summary>
    private void ShowLoginPanel()
    {
        _statusTimer?.Stop();
        _trafficTimer?.Stop();
        SidebarColumn.Width = new GridLength(0);
        Sidebar.Visibility = Visibility.Collapsed;
        AppHeader.Visibility = Visibility.Collapsed;
        LoginPanel.Visibility = Visibility.Visible;
        MainPanel.Visibility = Visibility.Collapsed;
        ContentRow.Height = GridLength.Auto;
        ContentHost.Margin = new Thickness(16, 20, 16, 12);

        if (WindowState == WindowState.Normal)
        {
            MinWidth = 360;
            MaxWidth = 440;
            MinHeight = 420;
            MaxHeight = 520;
            Width = 400;
            Height = double.NaN;
            SizeToContent = SizeToContent.WidthAndHeight;
        }
    }

    /// <summary>
    /// Switches to the full layout and fills it for the given user. SizeToContent goes back to
    /// Manual and the max limits are lifted first, so the login layout's limits do not cap the
    /// window. It then loads subscription details, servers and payment buttons in order, and starts
    /// the timers last so the ticks see a filled UI. It assumes _api is set, as all its callers
    /// check.
    /// </summary>
    private async Task ShowMainPanelAsync(UserInfo user)
    {
        SizeToContent = SizeToContent.Manual;
        MaxWidth = double.PositiveInfinity;
        MaxHeight = double.PositiveInfinity;
        SidebarColumn.Width = new GridLength(200);
        AppHeader.Visibility = Visibility.Visible;
        LoginPanel.Visibility = Visibility.Collapsed;
        MainPanel.Visibility = Visibility.Visible;
        Sidebar.Visibility = Visibility.Visible;
        ContentRow.Height = new GridLength(1, GridUnitType.Star);
        ContentHost.Margin = new Thickness(24, 20, 24, 16);
        MinWidth = 720;
        if (WindowState == WindowState.Normal)
        {
            Width = 780;
            Height = 680;
            MinHeight = 560;
        }
        ShowPage("home");

        _currentUser = user;
        SidebarEmailText.Text = user.Email;
        _subscriptionActive = user.SubscriptionStatus == "active";
        SubscriptionText.Text = SubscriptionStatusLabel(user.SubscriptionStatus);
        var isActive = _subscriptionActive;
        if (isActive)
            StopPaymentPolling();
        try
        {
            // A subscription lookup that fails is not fatal: the card falls back to the status
            // label and no provider-specific buttons appear.
            _subscriptionInfo = await _api!.GetSubscriptionAsync();
            _paymentProvider = _subscriptionInfo.PaymentProvider;
        }
        catch
        {
            _subscriptionInfo = null;
            _paymentProvider = null;
        }

        UpdateSubscriptionCard(user);
        UpdateSubscriptionButtons(isActive);
        UpdateConnectAvailability();
        await LoadServersAsync();
        await UpdatePaymentButtonsAsync();
        UpdateConnectionUi();
        _statusTimer.Start();
        _trafficTimer.Start();
    }

    /// <summary>
    /// Maps the server's status string to a localized label. Null and any unrecognized value are
    /// shown as "subscription required".
    /// </summary>
    private static string SubscriptionStatusLabel(string? status) => status switch
    {
        "active" => Strings.Get("sub.active"),
        "expired" => Strings.Get("sub.expired"),
        "cancelled" => Strings.Get("sub.cancelled"),
        _ => Strings.Get("sub.required"),
    };

    /// <summary>
    /// Shows the days remaining only for an active subscription with an end date. Example: 7.5 days
    /// left shows "7" and the local end date, and the progress bar shows 7.5 / 14 × 100 ≈ 53.6.
    /// Half a day left shows the "expires today" text. More than 14 days hides the bar. A past date
    /// gives a negative value, which Math.Clamp turns into 0. Otherwise the expiry line repeats the
    /// status label.
    /// </summary>
    private void UpdateSubscriptionCard(UserInfo user)
    {
        SubTitleText.Text = SubscriptionStatusLabel(user.SubscriptionStatus);
        SubscriptionText.Text = SubTitleText.Text;
        SubEmailText.Text = user.Email;

        if (_subscriptionInfo?.Status == "active" && _subscriptionInfo.CurrentPeriodEnd is { } end)
        {
            var daysLeft = (end.ToUniversalTime() - DateTime.UtcNow).TotalDays;
            SubExpiryText.Text = daysLeft > 1
                ? $"{(int)daysLeft} {Strings.Get("sub.days_left")} {end.ToLocalTime():dd.MM.yyyy}"
                : Strings.Get("sub.expires_today");

            if (daysLeft <= 14)
            {
                SubProgress.Visibility = Visibility.Visible;
                SubProgress.Value = Math.Clamp(daysLeft / 14.0 * 100.0, 0, 100);
            }
            else
            {
                SubProgress.Visibility = Visibility.Collapsed;
            }

            return;
        }

        SubExpiryText.Text = SubscriptionText.Text;
        SubProgress.Visibility = Visibility.Collapsed;
        SubProgress.Value = 0;
    }

    /// <summary>
    /// Samples the traffic monitor on every call, passing whether the tunnel runs. When the tunnel
    /// is down, speeds reset to zero but the totals are left as they are, so the last session's
    /// totals stay visible. When the sample is not available, the speed and total texts keep their
    /// previous values.
    /// </summary>
    private void UpdateTrafficPanel()
    {
        var running = VpnSession.IsRunning(_settings);
        var snapshot = _trafficMonitor.Sample(running);

        if (!running)
        {
            PublicIpText.Text = string.IsNullOrEmpty(_currentIp)
                ? "IP: —"
                : "IP: " + _currentIp;
            UploadSpeedText.Text = "↑ 0 B/s";
            DownloadSpeedText.Text = "↓ 0 B/s";
            return;
        }

        if (!string.IsNullOrEmpty(_currentIp))
            PublicIpText.Text = "IP: " + _currentIp;

        if (!snapshot.Available)
            return;

        UploadSpeedText.Text = "↑ " + snapshot.UploadSpeedText;
        DownloadSpeedText.Text = "↓ " + snapshot.DownloadSpeedText;
        UploadTotalText.Text = "↑ " + snapshot.TotalUploadText;
        DownloadTotalText.Text = "↓ " + snapshot.TotalDownloadText;
    }

    /// <summary>
    /// Hides every payment and activation button first, then shows the set that fits. An active
    /// subscription shows the manage button for "stripe" or the renewal buttons for "yookassa", and
    /// nothing extra for any other provider. An inactive one shows both activate buttons and
    /// refreshes the priced payment buttons in the background.
    /// </summary>
    private void UpdateSubscriptionButtons(bool isActive)
    {
        PayStripeBtn.Visibility = Visibility.Collapsed;
        PaySbpBtn.Visibility = Visibility.Collapsed;
        PayCardRuBtn.Visibility = Visibility.Collapsed;
        RefreshSubBtn.Visibility = Visibility.Collapsed;
        ActivateBtn.Visibility = Visibility.Collapsed;
        ActivateBtnHome.Visibility = Visibility.Collapsed;
        ManageSubBtn.Visibility = Visibility.Collapsed;
        PaymentHintText.Visibility = _paymentPolling ? Visibility.Visible : Visibility.Collapsed;

        if (isActive)
        {
            if (_paymentProvider == "stripe")
                ManageSubBtn.Visibility = Visibility.Visible;
            else if (_paymentProvider == "yookassa")
            {
                PaySbpBtn.Content = Strings.Get("plans.renew_sbp");
                PayCardRuBtn.Content = Strings.Get("plans.renew_card");
                PaySbpBtn.Visibility = Visibility.Visible;
                PayCardRuBtn.Visibility = Visibility.Visible;
            }
            return;
        }

        ActivateBtn.Visibility = Visibility.Visible;
        ActivateBtnHome.Visibility = Visibility.Visible;

        _ = UpdatePaymentButtonsAsync();
    }

    /// <summary>
    /// Rebuilds the payment buttons from fresh public info, using the authenticated client. It does
    /// nothing without a session. With HidePaymentUi set, all payment controls are collapsed and
    /// only activation is offered to users without a subscription. A blank SiteUrl keeps the
    /// previously known one. The active branch mirrors UpdateSubscriptionButtons. If the request
    /// fails, only the activate buttons are shown, and connect availability is refreshed on every
    /// path.
    /// </summary>
    private async Task UpdatePaymentButtonsAsync()
    {
        if (_api is null)
            return;

        if (AppUiFlags.HidePaymentUi)
        {
            PaymentPanel.Visibility = Visibility.Collapsed;
            PayStripeBtn.Visibility = Visibility.Collapsed;
            PaySbpBtn.Visibility = Visibility.Collapsed;
            PayCardRuBtn.Visibility = Visibility.Collapsed;
            RefreshSubBtn.Visibility = Visibility.Collapsed;
            ManageSubBtn.Visibility = Visibility.Collapsed;
            if (!IsSubscriptionActive())
            {
                ActivateBtn.Visibility = Visibility.Visible;
                ActivateBtnHome.Visibility = Visibility.Visible;
            }

            UpdateConnectAvailability();
            return;
        }

        try
        {
            var info = await _api.GetPublicInfoAsync();
            _publicInfo = info;
            _siteUrl = string.IsNullOrWhiteSpace(info.SiteUrl) ? _siteUrl : info.SiteUrl;

            if (_subscriptionActive)
            {
                PayStripeBtn.Visibility = Visibility.Collapsed;
                PaySbpBtn.Visibility = Visibility.Collapsed;
                PayCardRuBtn.Visibility = Visibility.Collapsed;
                RefreshSubBtn.Visibility = Visibility.Collapsed;
                ActivateBtn.Visibility = Visibility.Collapsed;
                ActivateBtnHome.Visibility = Visibility.Collapsed;

                if (_paymentProvider == "stripe")
                    ManageSubBtn.Visibility = Visibility.Visible;
                else if (_paymentProvider == "yookassa")
                {
                    PaySbpBtn.Content = Strings.Get("plans.renew_sbp");
                    PayCardRuBtn.Content = Strings.Get("plans.renew_card");
                    PaySbpBtn.Visibility = Visibility.Visible;
                    PayCardRuBtn.Visibility = Visibility.Visible;
                }

                return;
            }

            // For an inactive subscription, the flags are refreshed and each provider's buttons
            // appear only when that provider is enabled. The refresh button is hidden while a poll
            // is running, because StartPaymentPolling shows it itself.
            _paymentEnabled = info.PaymentEnabled;
            _devActivateAvailable = info.DevActivateAvailable;
            PayStripeBtn.Visibility = Visibility.Collapsed;
            PaySbpBtn.Visibility = Visibility.Collapsed;
            PayCardRuBtn.Visibility = Visibility.Collapsed;

            if (info.StripeEnabled)
            {
                PayStripeBtn.Content = Strings.Format("plans.stripe_price", info.PriceUsd);
                PayStripeBtn.Visibility = Visibility.Visible;
            }

            if (info.YookassaEnabled)
            {
                PaySbpBtn.Content = Strings.Format("plans.sbp_price", (int)info.PriceRub);
                PayCardRuBtn.Content = Strings.Format("plans.card_ru_price", (int)info.PriceRub);
                PaySbpBtn.Visibility = Visibility.Visible;
                PayCardRuBtn.Visibility = Visibility.Visible;
            }
            else
            {
                PaySbpBtn.Visibility = Visibility.Collapsed;
                PayCardRuBtn.Visibility = Visibility.Collapsed;
            }

            if (info.PaymentEnabled && !_paymentPolling)
                RefreshSubBtn.Visibility = Visibility.Visible;

            ActivateBtn.Visibility = Visibility.Visible;
            ActivateBtnHome.Visibility = Visibility.Visible;
        }
        catch
        {
            if (!IsSubscriptionActive())
            {
                ActivateBtn.Visibility = Visibility.Visible;
                ActivateBtnHome.Visibility = Visibility.Visible;
            }
        }

        UpdateConnectAvailability();
    }

    /// <summary>
    /// Fills the plan cards from cached public info, fetching it only when none is cached and a
    /// session exists. Example with PriceRub 200: the year plan shows round(200 × 0.69) = 138 per
    /// month, 138 × 12 = 1656 per year, and a saving of round((1 − 138/200) × 100) = 31 %. The
    /// two-year card shows round(200 × 0.5) = 100. Math.Max keeps each price at 1 or more. A zero
    /// monthly price gives no saving, so the "good deal" text is used instead.
    /// </summary>
    private async Task LoadPlansUiAsync()
    {
        PlansCaptionText.Text = Strings.Get("plans.caption");
        try
        {
            var info = _publicInfo ?? (_api is not null ? await _api.GetPublicInfoAsync() : null);
            if (info is null)
                return;
            _publicInfo = info;
            _siteUrl = string.IsNullOrWhiteSpace(info.SiteUrl) ? _siteUrl : info.SiteUrl;
            var monthRub = (int)info.PriceRub;
            var yearRub = Math.Max(1, (int)Math.Round(monthRub * 0.69));
            var yearTotal = yearRub * 12;
            var savePercent = monthRub > 0 ? (int)Math.Round((1 - (double)yearRub / monthRub) * 100) : 0;

            Plan1PriceText.Text = $"{monthRub} ₽";
            Plan1SubText.Text = Strings.Get("plans.per_month") + $" · ${info.PriceUsd:0.##}";
            PlanYearPriceText.Text = $"{yearRub} ₽";
            PlanYearSubText.Text = Strings.Format("plans.per_year", yearTotal);
            PlanYearSaveText.Text = savePercent > 0 ? Strings.Format("plans.save", savePercent) : Strings.Get("plans.good_deal");
            Plan2YearPriceText.Text = $"{Math.Max(1, (int)Math.Round(monthRub * 0.5))} ₽";
            Plan2YearSubText.Text = Strings.Get("plans.soon_sub");

            // Only the monthly and yearly buy buttons follow PaymentEnabled; the two-year button
            // is not changed here.
            Plan1BuyBtn.IsEnabled = info.PaymentEnabled;
            PlanYearBuyBtn.IsEnabled = info.PaymentEnabled;
        }
        catch
        {
            // keep design defaults
        }
    }

    private async void Plan1Buy_Click(object sender, RoutedEventArgs e) => await BuyPlanAsync();
    private async void PlanYearBuy_Click(object sender, RoutedEventArgs e) => await BuyPlanAsync();

    /// <summary>
    /// Picks the checkout provider, preferring "stripe" and otherwise using "yookassa" with the
    /// method "any". With neither enabled it throws, and the catch block shows the error.
    /// PaymentFlow returns whether payment was confirmed. The user is then reloaded, so a
    /// subscription activated server-side also counts as success. When dev activation is available,
    /// any failure shows a generic "payment unavailable" text instead of the exception message.
    /// </summary>
    private async Task BuyPlanAsync()
    {
        if (_api is null)
            return;
        ErrorText.Text = "";
        try
        {
            var info = _publicInfo ?? await _api.GetPublicInfoAsync();
            Func<Task<string>> create;
            if (info.StripeEnabled)
                create = _api.CreateCheckoutAsync;
            else if (info.YookassaEnabled)
                create = () => _api.CreateYookassaCheckoutAsync("any");
            else
                throw new InvalidOperationException("Оплата недоступна");

            var ok = await PaymentFlow.OpenCheckoutAsync(this, _api, create);
            await RefreshUserAsync();
            ErrorText.Text = ok || IsSubscriptionActive()
                ? Strings.Get("sub.activated")
                : Strings.Get("sub.payment_not_confirmed");
        }
        catch (Exception ex)
        {
            if (_devActivateAvailable)
                ErrorText.Text = Strings.Get("sub.payment_unavailable");
            else
                ErrorText.Text = ex.Message;
        }
    }

    /// <summary>
    /// Trailing slashes are trimmed, so appending paths such as "/privacy" yields a single slash. A
    /// fixed base address is used while the server has given no site URL.
    /// </summary>
    private string SiteBase => !string.IsNullOrWhiteSpace(_siteUrl)
        ? _siteUrl.TrimEnd('/')
        : "https://vpn-portal.example";

    /// <summary>
    /// UseShellExecute hands the URL to the system's default handler. A failure to launch is shown
    /// in ErrorText instead of being thrown.
    /// </summary>
    private void OpenUrl(string url)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
        }
    }

    private void OpenSite_Click(object sender, RoutedEventArgs e) => OpenUrl(SiteBase);
    private void OpenFaq_Click(object sender, RoutedEventArgs e) => OpenUrl(SiteBase + "/#faq");
    private void OpenPrivacy_Click(object sender, RoutedEventArgs e) => OpenUrl(SiteBase + "/privacy");
    private void OpenTerms_Click(object sender, RoutedEventArgs e) => OpenUrl(SiteBase + "/terms");
    private void OpenRequisites_Click(object sender, RoutedEventArgs e) => OpenUrl(SiteBase + "/requisites");

    /// <summary>
    /// Opens a mailto link through the shell, so the default mail client composes the support
    /// message. A launch failure is reported in ErrorText.
    /// </summary>
    private void OpenSupport_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "mailto:support@vpn-portal.example?subject=VektorVPN%20Support") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
        }
    }

    /// <summary>
    /// Reads the cached flag only. The server is asked again only through RefreshUserAsync, which
    /// rebuilds the panel via ShowMainPanelAsync.
    /// </summary>
    private bool IsSubscriptionActive() => _subscriptionActive;

    /// <summary>
    /// The connect circle always stays clickable while a tunnel is up or being set up, so the user
    /// can disconnect. Otherwise it is dimmed to 0.5 opacity with a "no" cursor when there is no
    /// active subscription. The hint text changes only in the idle branch.
    /// </summary>
    private void UpdateConnectAvailability()
    {
        if (_isConnecting || VpnSession.IsRunning(_settings))
        {
            ConnectCircle.Opacity = 1;
            ConnectCircle.Cursor = Cursors.Hand;
            return;
        }

        var allowed = IsSubscriptionActive();
        ConnectCircle.Opacity = allowed ? 1 : 0.5;
        ConnectCircle.Cursor = allowed ? Cursors.Hand : Cursors.No;
        ConnectHintText.Text = allowed
            ? Strings.Get("connect.hint")
            : Strings.Get("connect.need_sub");
    }

    /// <summary>
    /// Copies settings into the form. Unknown language and theme values are shown as "ru" and
    /// "dark". The protocol list comes from the server's public info, or is the single entry
    /// "wireguard" when none is known. If the saved protocol is not in the list, the first entry is
    /// selected. The 2FA status loads in the background, behind a "loading" text.
    /// </summary>
    private void LoadSettingsUi()
    {
        AutostartBox.IsChecked = _settings.Autostart;
        StartMinimizedBox.IsChecked = _settings.StartMinimized;
        TrayCloseBox.IsChecked = _settings.MinimizeToTrayOnClose;
        CheckIpBox.IsChecked = _settings.CheckPublicIp;
        AutoUpdateBox.IsChecked = _settings.CheckUpdatesOnStart;
        KillSwitchBox.IsChecked = _settings.KillSwitch;
        AutoReconnectBox.IsChecked = _settings.AutoReconnect;
        AutoBestServerBox.IsChecked = _settings.AutoBestServer;
        SplitTunnelBox.IsChecked = _settings.SplitTunnelLocal;
        FullTunnelBox.IsChecked = _settings.FullTunnel;
        BlockIpv6Box.IsChecked = _settings.BlockIpv6Leak;
        CheckDnsBox.IsChecked = _settings.CheckDnsLeak;
        SelectComboByTag(LanguageCombo, _settings.Language is "ru" or "en" ? _settings.Language : "ru");
        SelectComboByTag(ThemeCombo, _settings.Theme is "light" or "dark" ? _settings.Theme : "dark");
        var protocols = _publicInfo?.VpnProtocols is { Count: > 0 } p ? p : new List<string> { "wireguard" };
        ProtocolCombo.ItemsSource = protocols;
        ProtocolCombo.SelectedItem = protocols.Contains(_settings.VpnProtocol) ? _settings.VpnProtocol : protocols[0];
        TwoFaStatusText.Text = Strings.Get("settings.2fa_loading");
        _ = Load2FaStatusAsync();
    }

    /// <summary>
    /// Fetches the user again just to read TotpEnabled. Without a session the "loading" text stays;
    /// on failure an "unknown" text is shown.
    /// </summary>
    private async Task Load2FaStatusAsync()
    {
        if (_api is null)
            return;
        try
        {
            var user = await _api.GetMeAsync();
            TwoFaStatusText.Text = user.TotpEnabled ? Strings.Get("2fa.on") : Strings.Get("2fa.off");
        }
        catch
        {
            TwoFaStatusText.Text = Strings.Get("settings.2fa_unknown");
        }
    }

    /// <summary>
    /// Port forwards are listed only with a session and an active subscription. Otherwise the list
    /// keeps whatever it last showed.
    /// </summary>
    private async Task LoadPortForwardsAsync()
    {
        if (_api is null || !IsSubscriptionActive())
            return;
        try
        {
            var items = await _api.GetPortForwardsAsync();
            PortForwardList.ItemsSource = items;
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
        }
    }

    /// <summary>
    /// Accepts only an integer port from 1 to 65535; for example "0", "70000" and "80a" are all
    /// rejected with the range message. The protocol is the selected item's text, or "tcp" when
    /// nothing is selected. The forward is created on the selected server, or on server id 1. The
    /// list is then reloaded, and the input box is cleared only on success.
    /// </summary>
    private async void AddPortForward_Click(object sender, RoutedEventArgs e)
    {
        if (_api is null)
            return;
        if (!int.TryParse(PortForwardInternalBox.Text.Trim(), out var internalPort) || internalPort is < 1 or > 65535)
        {
            ErrorText.Text = Strings.Get("error.port_range");
            return;
        }

        var protocol = (PortForwardProtoCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "tcp";
        try
        {
            var serverId = (ServerCombo.SelectedValue as int?) ?? 1;
            await _api.CreatePortForwardAsync(serverId, internalPort, protocol);
            PortForwardInternalBox.Clear();
            await LoadPortForwardsAsync();
            ErrorText.Text = "";
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
        }
    }

    private async void RefreshPortForwards_Click(object sender, RoutedEventArgs e) =>
        await LoadPortForwardsAsync();

    /// <summary>
    /// Requests a new TOTP secret and shows both the secret and its otpauth URI for manual entry or
    /// import. 2FA is not enabled until Confirm2Fa_Click sends a valid code.
    /// </summary>
    private async void Setup2Fa_Click(object sender, RoutedEventArgs e)
    {
        if (_api is null)
            return;
        try
        {
            var setup = await _api.Setup2FaAsync();
            TwoFaSecretText.Text = Strings.Format("2fa.secret", setup.Secret, setup.OtpauthUri);
            ErrorText.Text = "";
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
        }
    }

    /// <summary>
    /// Sends the code typed in TwoFaOtpBox. On success, the shown secret and the code are cleared
    /// and the status line is reloaded from the server.
    /// </summary>
    private async void Confirm2Fa_Click(object sender, RoutedEventArgs e)
    {
        if (_api is null)
            return;
        try
        {
            await _api.Confirm2FaAsync(TwoFaOtpBox.Text.Trim());
            TwoFaSecretText.Text = "";
            TwoFaOtpBox.Clear();
            await Load2FaStatusAsync();
            ErrorText.Text = "2FA включена";
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
        }
    }

    /// <summary>
    /// Disabling needs the account password from a modal prompt plus the current code from
    /// TwoFaOtpBox. Cancelling the prompt aborts before any request is made.
    /// </summary>
    private async void Disable2Fa_Click(object sender, RoutedEventArgs e)
    {
        if (_api is null)
            return;
        var prompt = new PasswordPromptDialog(Strings.Get("2fa.disable_prompt"));
        if (prompt.ShowDialog() != true)
            return;
        try
        {
            await _api.Disable2FaAsync(prompt.Password, TwoFaOtpBox.Text.Trim());
            TwoFaOtpBox.Clear();
            await Load2FaStatusAsync();
            ErrorText.Text = "2FA отключена";
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
        }
    }

    /// <summary>
    /// Needs both a Yes/No confirmation and the account password, and cancelling either step
    /// aborts. A running tunnel is disconnected before the delete request. After a successful
    /// deletion the local session is cleared the same way as on logout.
    /// </summary>
    private async void DeleteAccount_Click(object sender, RoutedEventArgs e)
    {
        if (_api is null)
            return;
        var confirm = MessageBox.Show(
            Strings.Get("account.delete_confirm"),
            Strings.Get("account.delete_title"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes)
            return;

        var dlg = new PasswordPromptDialog(Strings.Get("account.delete_password"));
        if (dlg.ShowDialog() != true)
            return;

        try
        {
            if (VpnSession.IsRunning(_settings))
                await UserDisconnectVpnAsync();
            await _api.DeleteAccountAsync(dlg.Password);
            await Logout_Click_InternalAsync();
            ErrorText.Text = Strings.Get("account.deleted");
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
        }
    }

    /// <summary>
    /// Clears the local session: deletes the token file, disposes the client and returns to the
    /// login panel. It contains no awaits and finishes synchronously.
    /// </summary>
    private async Task Logout_Click_InternalAsync()
    {
        var tokenPath = Path.Combine(WireGuardHelper.ConfigDirectory, "token.txt");
        if (File.Exists(tokenPath))
            File.Delete(tokenPath);
        _token = null;
        _api?.Dispose();
        _api = null;
        _trafficMonitor.OnDisconnected();
        ShowLoginPanel();
        StatusText.Text = Strings.Get("status.disconnected");
        await Task.CompletedTask;
    }

    /// <summary>
    /// Copies every checkbox into settings; an unchecked or indeterminate box counts as false. The
    /// kill switch takes effect at once: turning it off removes an active one, and turning it on
    /// while connected applies it to the running tunnel. Picking a language ends automatic
    /// detection. After saving, language and theme are applied without a restart.
    /// </summary>
    private void SaveSettings_Click(object sender, RoutedEventArgs e)
    {
        _settings.Autostart = AutostartBox.IsChecked == true;
        _settings.StartMinimized = StartMinimizedBox.IsChecked == true;
        _settings.MinimizeToTrayOnClose = TrayCloseBox.IsChecked == true;
        _settings.CheckPublicIp = CheckIpBox.IsChecked == true;
        _settings.CheckUpdatesOnStart = AutoUpdateBox.IsChecked == true;
        _settings.KillSwitch = KillSwitchBox.IsChecked == true;
        _settings.AutoReconnect = AutoReconnectBox.IsChecked == true;
        _settings.AutoBestServer = AutoBestServerBox.IsChecked == true;
        _settings.SplitTunnelLocal = SplitTunnelBox.IsChecked == true;
        _settings.FullTunnel = FullTunnelBox.IsChecked == true;
        _settings.BlockIpv6Leak = BlockIpv6Box.IsChecked == true;
        _settings.CheckDnsLeak = CheckDnsBox.IsChecked == true;
        if (ProtocolCombo.SelectedItem is string proto)
            _settings.VpnProtocol = proto;
        if (!_settings.KillSwitch && KillSwitch.IsActive)
            KillSwitch.Disable();
        else if (_settings.KillSwitch && VpnSession.IsRunning(_settings))
            WireGuardHelper.ApplyKillSwitchIfNeeded(_settings);
        if (LanguageCombo.SelectedItem is ComboBoxItem li && li.Tag is string lang)
        {
            _settings.Language = lang;
            _settings.LanguageAuto = false;
        }
        if (ThemeCombo.SelectedItem is ComboBoxItem ti && ti.Tag is string th)
            _settings.Theme = th;
        _settings.Save();
        Strings.Language = _settings.Language;
        ApplyLocalization();
        AppTheme.Apply(this, _settings);
        AppLog.Info(Strings.Get("settings.saved"));
        ErrorText.Text = Strings.Get("settings.saved");
    }

    /// <summary>
    /// Log writes can come from any thread, so the refresh runs synchronously on the dispatcher. It
    /// runs even while the logs page is hidden.
    /// </summary>
    private void OnLogChanged() => Dispatcher.Invoke(RefreshLogsUi);

    /// <summary>
    /// Tab indexes map to channels: 1 is the tunnel log, 2 the service log, and anything else the
    /// app log. Index −1, no selection, is ignored.
    /// </summary>
    private void LogTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (LogTabs.SelectedIndex < 0)
            return;
        _logChannel = LogTabs.SelectedIndex switch
        {
            1 => LogChannel.Tunnel,
            2 => LogChannel.Service,
            _ => LogChannel.App,
        };
        RefreshLogsUi();
    }

    /// <summary>
    /// Shows the recent text for the current channel, passing 500 as the count, and scrolls to the
    /// end so the newest entries are visible.
    /// </summary>
    private void RefreshLogsUi()
    {
        LogBox.Text = AppLog.GetRecentText(_logChannel, 500);
        LogBox.ScrollToEnd();
    }

    private void RefreshLogs_Click(object sender, RoutedEventArgs e) => RefreshLogsUi();

    /// <summary>
    /// AppLog creates the report and returns its path, which is shown to the user. The log view is
    /// refreshed afterwards.
    /// </summary>
    private void ReportLogs_Click(object sender, RoutedEventArgs e)
    {
        var path = AppLog.CreateReport();
        RefreshLogsUi();
        ErrorText.Text = Strings.Format("logs.report_saved", path);
    }

    /// <summary>
    /// Creates the folder first, so opening it does not fail on a first run before anything was
    /// logged.
    /// </summary>
    private void OpenLogsFolder_Click(object sender, RoutedEventArgs e)
    {
        Directory.CreateDirectory(AppLog.LogDirectory);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(AppLog.LogDirectory)
        {
            UseShellExecute = true,
        });
    }

    /// <summary>
    /// Each pay button passes its own checkout factory to OpenCheckoutAsync. The two "yookassa"
    /// buttons differ only in the method string, "sbp" or "bank_card".
    /// </summary>
    private async void PayStripe_Click(object sender, RoutedEventArgs e) =>
        await OpenCheckoutAsync(_api!.CreateCheckoutAsync);

    private async void PaySbp_Click(object sender, RoutedEventArgs e) =>
        await OpenCheckoutAsync(() => _api!.CreateYookassaCheckoutAsync("sbp"));

    private async void PayCardRu_Click(object sender, RoutedEventArgs e) =>
        await OpenCheckoutAsync(() => _api!.CreateYookassaCheckoutAsync("bank_card"));

    /// <summary>
    /// Runs a checkout through PaymentFlow and then reloads the user. If the payment is confirmed
    /// or the subscription is now active, polling stops and a green hint is shown. Otherwise the 3
    /// s poll starts so a late server-side activation is still picked up. On error, the status text
    /// returns to "disconnected".
    /// </summary>
    private async Task OpenCheckoutAsync(Func<Task<string>> createCheckout)
    {
        if (_api is null)
            return;
        ErrorText.Text = "";
        StatusText.Text = Strings.Get("status.payment");

        try
        {
            var ok = await PaymentFlow.OpenCheckoutAsync(this, _api, createCheckout);
            await RefreshUserAsync();
            if (ok || IsSubscriptionActive())
            {
                ErrorText.Text = Strings.Get("sub.activated");
                StatusText.Text = Strings.Get("status.activated_hint");
                StatusText.Foreground = Green;
                StopPaymentPolling();
            }
            else
            {
                StartPaymentPolling();
                ErrorText.Text = Strings.Get("sub.payment_pending");
            }
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
            StatusText.Text = Strings.Get("status.disconnected");
        }
    }

    /// <summary>
    /// Manual check after paying. RefreshUserAsync updates the flag, which then picks the success
    /// or pending message.
    /// </summary>
    private async void RefreshSub_Click(object sender, RoutedEventArgs e)
    {
        await RefreshUserAsync();
        ErrorText.Text = IsSubscriptionActive() ? Strings.Get("sub.refresh_ok") : Strings.Get("sub.refresh_pending");
    }

    /// <summary>
    /// Opens the provider's management portal through the same PaymentFlow as checkout. Its result
    /// is ignored, and the subscription is not reloaded afterwards.
    /// </summary>
    private async void ManageSub_Click(object sender, RoutedEventArgs e)
    {
        if (_api is null)
            return;
        ErrorText.Text = "";
        try
        {
            await PaymentFlow.OpenCheckoutAsync(this, _api, _api.CreatePortalAsync);
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
        }
    }

    /// <summary>
    /// Both server selectors share one list. An empty response or a failed request falls back to a
    /// single placeholder server with id 1 and shows the empty-list text. Smart selection runs only
    /// when enabled, with more than one server and at least one endpoint host to probe. If it finds
    /// nothing usable, the first server is selected.
    /// </summary>
    private async Task LoadServersAsync()
    {
        if (_api is null)
            return;

        try
        {
            var servers = await _api.GetServersAsync();
            if (servers.Count == 0)
            {
                ServersEmptyText.Visibility = Visibility.Visible;
                servers = new List<ServerInfo>
                {
                    new() { Id = 1, Name = "Finland", CountryCode = "FI" },
                };
            }
            else
                ServersEmptyText.Visibility = Visibility.Collapsed;

            ServerCombo.ItemsSource = servers;
            ServersList.ItemsSource = servers;

            if (_settings.AutoBestServer && servers.Count > 1 && servers.Any(s => !string.IsNullOrEmpty(s.EndpointHost)))
            {
                var bestId = await SmartConnectService.PickBestServerIdAsync(servers);
                if (bestId is { } id)
                {
                    var best = servers.FirstOrDefault(s => s.Id == id);
                    if (best is not null)
                    {
                        ServerCombo.SelectedItem = best;
                        ServersList.SelectedItem = best;
                        AppLog.Info($"Smart connect: {best.Name} ({best.CountryCode})");
                        return;
                    }
                }
            }

            ServerCombo.SelectedIndex = 0;
            ServersList.SelectedIndex = 0;
        }
        catch
        {
            ServersEmptyText.Visibility = Visibility.Visible;
            var fallback = new[]
            {
                new ServerInfo { Id = 1, Name = "Finland", CountryCode = "FI" },
            };
            ServerCombo.ItemsSource = fallback;
            ServerCombo.SelectedIndex = 0;
            ServersList.ItemsSource = fallback;
            ServersList.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Copies the list selection into ServerCombo, whose handler then sees equal selections and
    /// stops, so the two controls do not keep updating each other. While connected, a change only
    /// shows a notice; the new server is used on the next connect.
    /// </summary>
    private void ServersList_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (ServersList.SelectedItem is ServerInfo server)
        {
            ServerCombo.SelectedItem = server;
            if (_isConnected)
                ErrorText.Text = Strings.Get("server.change_after_disconnect");
        }
    }

    /// <summary>
    /// Mirrors the combo into the list only when they differ, which ends the round trip started by
    /// ServersList_Changed.
    /// </summary>
    private void ServerCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (ServerCombo.SelectedItem is ServerInfo server && ServersList.SelectedItem != server)
            ServersList.SelectedItem = server;
        if (_isConnected)
            ErrorText.Text = Strings.Get("server.change_after_disconnect");
    }

    /// <summary>
    /// Redraws status, tray text and the connect circle from the actual tunnel state. It returns at
    /// once during a connect so SetConnectingUi's orange visuals stay. When not connected it clears
    /// _currentIp, so UpdateTrafficPanel shows "IP: —". The kill-switch branch replaces the plain
    /// "disconnected" text while the switch is active.
    /// </summary>
    private void UpdateConnectionUi()
    {
        if (_isConnecting)
            return;

        _isConnected = VpnSession.IsRunning(_settings);

        if (_isConnected)
        {
            var name = (ServerCombo.SelectedItem as ServerInfo)?.Name ?? "VPN";
            StatusText.Text = Strings.Get("status.connected") + " · " + name;
            StatusText.Foreground = Green;
            _tray?.SetStatus("VektorVPN · " + name);
            ConnectLabel.Text = Strings.Get("disconnect");
            ConnectIcon.Text = "✓";
            ConnectHintText.Text = Strings.Get("connect.hint.off");
            ConnectCircle.Fill = Green;
            ConnectRing.Stroke = new SolidColorBrush(Color.FromArgb(180, 0, 184, 148));
            ConnectRingOuter.Stroke = new SolidColorBrush(Color.FromArgb(100, 0, 184, 148));
            ConnectCircle.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Green.Color,
                BlurRadius = 28,
                ShadowDepth = 0,
                Opacity = 0.7,
            };
            UpdateConnectAvailability();
            return;
        }

        if (KillSwitch.Allowed && KillSwitch.IsActive)
        {
            StatusText.Text = Strings.Get("status.killswitch");
            StatusText.Foreground = Orange;
            _tray?.SetStatus("VektorVPN · Kill Switch");
            ConnectHintText.Text = Strings.Get("status.killswitch.hint");
        }
        else
        {
            StatusText.Text = Strings.Get("status.disconnected");
            StatusText.Foreground = (WpfBrush)FindResource("MutedBrush");
            _tray?.SetStatus("VektorVPN · " + Strings.Get("status.disconnected"));
            ConnectHintText.Text = IsSubscriptionActive()
                ? Strings.Get("connect.hint")
                : Strings.Get("connect.need_sub");
        }

        ConnectLabel.Text = Strings.Get("connect");
        ConnectIcon.Text = "⏻";
        _currentIp = null;
        ConnectCircle.Fill = Purple;
        ConnectRing.Stroke = new SolidColorBrush(Color.FromArgb(140, 108, 92, 231));
        ConnectRingOuter.Stroke = new SolidColorBrush(Color.FromArgb(80, 108, 92, 231));
        ConnectCircle.Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            Color = Purple.Color,
            BlurRadius = 24,
            ShadowDepth = 0,
            Opacity = 0.55,
        };

        UpdateConnectAvailability();
    }

    /// <summary>
    /// Sets the flag that MonitorConnection, UpdateConnectionUi and the click handlers check, and
    /// paints the orange waiting state. ClearConnectingUi only resets the flag, so callers must
    /// call UpdateConnectionUi afterwards to repaint.
    /// </summary>
    private void SetConnectingUi()
    {
        _isConnecting = true;
        StatusText.Text = Strings.Get("status.connecting");
        StatusText.Foreground = Orange;
        ConnectLabel.Text = Strings.Get("connect.wait");
        ConnectIcon.Text = "◌";
        ConnectCircle.Fill = Orange;
        ConnectRing.Stroke = Orange;
    }

    private void ClearConnectingUi()
    {
        _isConnecting = false;
    }

    private async void Login_Click(object sender, RoutedEventArgs e) => await AuthAsync(isRegister: false);
    private async void Register_Click(object sender, RoutedEventArgs e) => await AuthAsync(isRegister: true);

    /// <summary>
    /// Locks or unlocks the auth inputs and buttons together. A null hint clears the hint line.
    /// </summary>
    private void SetAuthBusy(bool busy, string? hint = null)
    {
        LoginBtn.IsEnabled = !busy;
        RegisterBtn.IsEnabled = !busy;
        EmailBox.IsEnabled = !busy;
        PasswordBox.IsEnabled = !busy;
        AuthHintText.Text = hint ?? "";
    }

    /// <summary>
    /// Validates locally first: a non-empty email and a password of at least 8 characters. Each
    /// attempt disposes the previous client and creates a fresh one. A login answered with
    /// TotpRequired reveals the code field and returns; finally still unlocks the form and shows
    /// the hint, and the next attempt sends the typed code. An empty token aborts. On success the
    /// token is written to token.txt, which LoadSavedSessionAsync reads at the next start.
    /// </summary>
    private async Task AuthAsync(bool isRegister)
    {
        ErrorText.Text = "";
        AuthHintText.Text = "";
        var email = EmailBox.Text.Trim();
        var password = PasswordBox.Password;

        if (string.IsNullOrEmpty(email) || password.Length < 8)
        {
            ErrorText.Text = "Email и пароль (мин. 8 символов)";
            return;
        }

        SetAuthBusy(true, isRegister ? Strings.Get("login.busy_register") : Strings.Get("login.busy_signin"));
        StatusText.Text = isRegister ? Strings.Get("status.registering") : Strings.Get("status.signing_in");
        string? hint = null;
        try
        {
            _api?.Dispose();
            _api = await ApiConnection.CreateAsync();
            if (isRegister)
            {
                _token = await _api.RegisterAsync(email, password);
            }
            else
            {
                var login = await _api.LoginAsync(email, password, string.IsNullOrWhiteSpace(OtpBox.Text) ? null : OtpBox.Text.Trim());
                if (login.TotpRequired)
                {
                    OtpLabel.Visibility = Visibility.Visible;
                    OtpBox.Visibility = Visibility.Visible;
                    hint = Strings.Get("login.otp_hint");
                    ErrorText.Text = Strings.Get("login.otp_required");
                    return;
                }

                _token = login.AccessToken;
            }

            if (string.IsNullOrWhiteSpace(_token))
            {
                ErrorText.Text = Strings.Get("login.empty_token");
                return;
            }

            _api.SetToken(_token);
            OtpLabel.Visibility = Visibility.Collapsed;
            OtpBox.Visibility = Visibility.Collapsed;
            OtpBox.Clear();

            Directory.CreateDirectory(WireGuardHelper.ConfigDirectory);
            File.WriteAllText(Path.Combine(WireGuardHelper.ConfigDirectory, "token.txt"), _token);
            PasswordBox.Clear();
            await RefreshUserAsync();
            if (isRegister)
            {
                StatusText.Text = Strings.Format("status.account_created", email);
                StatusText.Foreground = Green;
                ErrorText.Text = "";
            }
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
            StatusText.Text = Strings.Get("status.disconnected");
        }
        finally
        {
            SetAuthBusy(false, hint);
        }
    }

    /// <summary>
    /// Public info is fetched directly, so this works without a session. A newer LatestVersion goes
    /// through the update prompt. Otherwise a message box shows either the version comparison or
    /// that no version info exists. The finally block redraws the connection status, because this
    /// handler overwrote StatusText.
    /// </summary>
    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        CheckUpdatesBtn.IsEnabled = false;
        ErrorText.Text = "";
        try
        {
            StatusText.Text = Strings.Get("update.checking");
            var info = await ApiConnection.GetPublicInfoAsync();
            _publicInfo = info;

            if (!string.IsNullOrWhiteSpace(info.LatestVersion) &&
                UpdateService.IsNewerVersion(info.LatestVersion, AppInfo.Version))
            {
                var updater = new UpdateService();
                await updater.CheckAndPromptAsync(info, msg => StatusText.Text = msg);
                return;
            }

            MessageBox.Show(
                string.IsNullOrWhiteSpace(info.LatestVersion)
                    ? Strings.Get("update.no_version_info")
                    : Strings.Format("update.latest_detail", AppInfo.Version, info.LatestVersion),
                Strings.Get("about.check_updates"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, Strings.Get("about.check_updates"), MessageBoxButton.OK, MessageBoxImage.Warning);
            ErrorText.Text = ex.Message;
        }
        finally
        {
            CheckUpdatesBtn.IsEnabled = true;
            UpdateConnectionUi();
        }
    }

    /// <summary>
    /// Requests server-side dev activation and reloads the user to pick up the new status. A
    /// failure whose message contains "403" is shown as "dev activation disabled"; other failures
    /// show the raw message.
    /// </summary>
    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        if (_api is null)
            return;
        ErrorText.Text = "";
        StatusText.Text = Strings.Get("status.activating");
        try
        {
            await _api.ActivateDevSubscriptionAsync();
            await RefreshUserAsync();
            ErrorText.Text = "";
            StatusText.Text = Strings.Get("status.activated_hint");
            StatusText.Foreground = Green;
            ShowPage("home");
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message.Contains("403")
                ? Strings.Get("sub.dev_activate_off")
                : ex.Message;
            StatusText.Text = Strings.Get("status.disconnected");
        }
    }

    /// <summary>
    /// Does nothing when no tunnel is running. IntentionalDisconnect is set before disconnecting,
    /// so a status tick during the teardown does not treat it as a drop and reconnect. The tray's
    /// disconnect item and logout use this same path.
    /// </summary>
    private async Task UserDisconnectVpnAsync()
    {
        if (!VpnSession.IsRunning(_settings))
            return;
        _reconnect.IntentionalDisconnect = true;
        await VpnSession.DisconnectAsync(_settings);
        _reconnect.ResetAfterUserDisconnect();
        _wasConnected = false;
        _trafficMonitor.OnDisconnected();
    }

    /// <summary>
    /// Toggles the tunnel. A subscription is required only to connect; disconnecting is always
    /// allowed. The circle is disabled and _isConnecting is set for the whole operation, including
    /// a 1.5 s pause that keeps the waiting visuals up before the final redraw.
    /// ResetAfterUserConnect runs before ConnectAsync, so ReconnectService treats the new
    /// connection as wanted.
    /// </summary>
    private async void ConnectToggle_Click(object sender, MouseButtonEventArgs e)
    {
        if (_api is null || _isConnecting)
            return;

        ErrorText.Text = "";

        if (!VpnSession.IsRunning(_settings) && !IsSubscriptionActive())
        {
            ErrorText.Text = Strings.Get("connect.need_sub_detail");
            ShowPage("home");
            return;
        }

        ConnectCircle.IsEnabled = false;
        try
        {
            if (VpnSession.IsRunning(_settings))
            {
                SetConnectingUi();
                ConnectLabel.Text = Strings.Get("connect.disconnecting");
                await UserDisconnectVpnAsync();
                AppLog.Info("VPN отключён");
            }
            else
            {
                SetConnectingUi();
                var serverId = (ServerCombo.SelectedValue as int?) ?? 1;
                _reconnect.ResetAfterUserConnect();
                await VpnSession.ConnectAsync(_api, _settings, serverId);
                _trafficMonitor.OnConnected();
                _wasConnected = true;
                AppLog.Info("VPN подключён");
                if (_settings.CheckPublicIp)
                    await UpdatePublicIpAsync();
                var dns = VpnSession.DnsStatus(_settings);
                if (dns is not null)
                {
                    AppLog.Info(dns);
                    StatusText.Text = dns;
                }
            }

            await Task.Delay(1500);
        }
        catch (Exception ex)
        {
            AppLog.Error("Подключение: " + ex.Message);
            ErrorText.Text = ex.Message;
            StatusText.Text = Strings.Get("status.error");
        }
        finally
        {
            // The flag must be cleared before UpdateConnectionUi, which otherwise returns early
            // and leaves the orange visuals.
            ClearConnectingUi();
            ConnectCircle.IsEnabled = true;
            UpdateConnectAvailability();
            UpdateConnectionUi();
        }
    }

    /// <summary>
    /// A failed disconnect aborts the logout, keeping the session and token so the user is not
    /// logged out with a tunnel still up. After a clean disconnect, the local session is cleared
    /// the same way as in Logout_Click_InternalAsync.
    /// </summary>
    private async void Logout_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (VpnSession.IsRunning(_settings))
                await UserDisconnectVpnAsync();
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
            AppLog.Warn("Отключение при выходе из аккаунта: " + ex.Message);
            return;
        }

        var tokenPath = Path.Combine(WireGuardHelper.ConfigDirectory, "token.txt");
        if (File.Exists(tokenPath))
            File.Delete(tokenPath);
        _token = null;
        _api?.Dispose();
        _api = null;
        _trafficMonitor.OnDisconnected();
        ShowLoginPanel();
        StatusText.Text = Strings.Get("status.disconnected");
    }

    /// <summary>
    /// Asks two public IP echo endpoints in order, with a 10 s timeout per request. The first
    /// non-blank, trimmed reply wins. Null means both failed.
    /// </summary>
    private static async Task<string?> FetchPublicIpAsync()
    {
        using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        foreach (var url in new[] { "https://api.ipify.org", "https://ifconfig.me/ip" })
        {
            try
            {
                var text = (await http.GetStringAsync(url)).Trim();
                if (!string.IsNullOrWhiteSpace(text))
                    return text;
            }
            catch
            {
                // try next
            }
        }

        return null;
    }

    /// <summary>
    /// Sets _currentIp, which UpdateTrafficPanel keeps showing until UpdateConnectionUi clears it
    /// on disconnect. If no IP is found, only a warning is logged and the previous IP value stays.
    /// The server name and IP are added to the status only when a tunnel is up.
    /// </summary>
    private async Task UpdatePublicIpAsync()
    {
        StatusText.Text = Strings.Get("status.checking_ip");
        var ip = await FetchPublicIpAsync();
        if (ip is null)
        {
            AppLog.Warn("Не удалось определить публичный IP");
            return;
        }

        AppLog.Info("Публичный IP: " + ip);

        _currentIp = ip;
        PublicIpText.Text = "IP: " + ip;

        if (_isConnected || VpnSession.IsRunning(_settings))
        {
            var server = (ServerCombo.SelectedItem as ServerInfo)?.Name ?? "VPN";
            StatusText.Text = $"{Strings.Get("status.connected")} · {server} · {ip}";
            StatusText.Foreground = Green;
        }
    }
}
