/*
 * Hosts the checkout page in WebView2 and checks each successfully completed navigation for a
 * success URL. On the first match it locks itself with _completed, runs the activation delegate
 * supplied by PaymentFlow, and closes with DialogResult set to the outcome, which PaymentSucceeded
 * also exposes. Closing by hand asks for confirmation only before a success URL has been seen.
 */
using Microsoft.Web.WebView2.Core;
using System.Windows;

namespace VpnApp;

public partial class PaymentWindow : Window
{
    private readonly Func<Task<bool>> _tryActivateAsync;
    private bool _completed;

    public bool PaymentSucceeded { get; private set; }

    public PaymentWindow(string checkoutUrl, Func<Task<bool>> tryActivateAsync)
    {
        InitializeComponent();
        _tryActivateAsync = tryActivateAsync;

        // WebView2 is set up only once the window has loaded; InitWebViewAsync catches every
        // exception itself, so this async handler does not rethrow.
        Loaded += async (_, _) => await InitWebViewAsync(checkoutUrl);
    }

    private async Task InitWebViewAsync(string checkoutUrl)
    {
        try
        {
            await PaymentWebView.EnsureCoreWebView2Async();
            var core = PaymentWebView.CoreWebView2;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.NavigationCompleted += OnNavigationCompleted;
            core.Navigate(checkoutUrl);
            // The loading panel is hidden as soon as navigation starts, not when the page
            // finishes.
            LoadingPanel.Visibility = Visibility.Collapsed;
            AppLog.Info("Окно оплаты открыто");
        }
        catch (Exception ex)
        {
            AppLog.Warn($"WebView2: {ex.Message}");
            MessageBox.Show(
                "Не удалось открыть окно оплаты. Установите WebView2 Runtime или обновите Windows.",
                "CyreTor",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            // Closes as a failed dialog, which PaymentFlow treats like a cancel and answers with a
            // short poll.
            DialogResult = false;
            Close();
        }
    }

    private async void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (_completed || !e.IsSuccess)
            return;

        var url = PaymentWebView.Source?.ToString() ?? "";
        if (!PaymentUrlHelper.IsSuccessUrl(url))
            return;

        // Set before the await, so redirects that complete during activation are ignored.
        _completed = true;
        StatusText.Text = "Оплата прошла, активируем подписку…";
        HintText.Text = "Подождите несколько секунд";

        PaymentSucceeded = await _tryActivateAsync();
        // The user may have closed the window while activation ran; a closed dialog takes no result.
        if (!IsVisible)
            return;
        DialogResult = PaymentSucceeded;
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        if (!_completed)
        {
            var confirm = MessageBox.Show(
                "Прервать оплату?",
                "CyreTor",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes)
                return;
        }

        // Closing while activation runs returns false, because PaymentSucceeded is still unset;
        // the caller then polls briefly.
        DialogResult = PaymentSucceeded;
        Close();
    }
}

internal static class PaymentUrlHelper
{
    public static bool IsSuccessUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return false;

        // Matching is a case-insensitive substring search; for example
        // "/checkout?session_id=7&state=Success" matches the third rule.
        var lower = url.ToLowerInvariant();
        if (lower.Contains("/payment-success"))
            return true;
        if (lower.Contains("vpn-success"))
            return true;
        if (lower.Contains("session_id=") && (lower.Contains("success") || lower.Contains("payment-success")))
            return true;

        return false;
    }
}
