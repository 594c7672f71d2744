/*
 * Drives a purchase. The caller's delegate creates a checkout URL, which is shown in an embedded
 * WebView2 window or, without that runtime, in the system browser. Either way the subscription is
 * confirmed by polling the server with SyncSubscriptionAsync then GetMeAsync until the status
 * reads "active". The result is true only once that status has been seen.
 */
using Microsoft.Web.WebView2.Core;
using System.Diagnostics;

namespace VpnApp;

public static class PaymentFlow
{
    public static async Task<bool> OpenCheckoutAsync(
        System.Windows.Window owner,
        ApiClient api,
        Func<Task<string>> createCheckout)
    {
        string url;
        try
        {
            url = await createCheckout();
        }
        catch (Exception ex)
        {
            AppLog.Warn($"Checkout: {ex.Message}");
            // A failure while creating the checkout is logged and rethrown to the caller, and
            // nothing is opened.
            throw;
        }

        if (!WebView2Runtime.IsAvailable())
        {
            AppLog.Info("WebView2 недоступен — открываем системный браузер");
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            // With an external browser there is no URL to watch, so polling runs up to 40 rounds 3
            // s apart: roughly two minutes plus request time.
            return await WaitForSubscriptionAsync(api, maxAttempts: 40);
        }

        var window = new PaymentWindow(url, () => ActivateAfterPaymentAsync(api))
        {
            Owner = owner,
        };

        var result = window.ShowDialog();
        if (result == true && window.PaymentSucceeded)
            return true;

        // A cancelled or failed dialog still polls 5 rounds, about 15 s, because payment may have
        // gone through without the success page loading. A dialog that returned true without
        // success falls through to false.
        if (result != true)
            return await WaitForSubscriptionAsync(api, maxAttempts: 5);

        return false;
    }

    /// <summary>
    /// После оплаты ЮKassa не всегда редиректит на success_url клиента
    /// (подтверждение в приложении, localhost, внешний браузер).
    /// Опрашиваем сервер: sync-subscription → /me до active или таймаута.
    /// </summary>
    public static async Task<bool> ActivateAfterPaymentAsync(ApiClient api)
    {
        // 15 attempts 2 s apart give about 30 s; the delay also follows the final failed attempt.
        const int maxAttempts = 15;
        const int delayMs = 2000;

        for (var i = 0; i < maxAttempts; i++)
        {
            try
            {
                await api.SyncSubscriptionAsync();
                var me = await api.GetMeAsync();
                if (me.SubscriptionStatus == "active")
                {
                    AppLog.Info("Подписка активирована после оплаты");
                    return true;
                }
            }
            catch (Exception ex)
            {
                AppLog.Warn($"Sync подписки: {ex.Message}");
            }

            await Task.Delay(delayMs);
        }

        return false;
    }

    private static async Task<bool> WaitForSubscriptionAsync(ApiClient api, int maxAttempts)
    {
        for (var i = 0; i < maxAttempts; i++)
        {
            try
            {
                await api.SyncSubscriptionAsync();
                var me = await api.GetMeAsync();
                if (me.SubscriptionStatus == "active")
                    return true;
            }
            catch
            {
                // продолжаем ждать
            }

            await Task.Delay(3000);
        }

        return false;
    }
}

internal static class WebView2Runtime
{
    public static bool IsAvailable()
    {
        try
        {
            return !string.IsNullOrEmpty(
                CoreWebView2Environment.GetAvailableBrowserVersionString());
        }
        catch
        {
            return false;
        }
    }
}
