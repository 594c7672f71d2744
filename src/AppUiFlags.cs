namespace VpnApp;

public static class AppUiFlags
{
    /// <summary>
    /// Off, so the payment buttons built from the server's public info show. A property, not a
    /// const, so the hiding branch stays live code.
    /// </summary>
    public static bool HidePaymentUi { get; } = false;
}
