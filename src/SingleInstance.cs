/*
 * Keeps only one copy running. The first process owns a named mutex and waits on a named
 * auto-reset event; a later process that fails to take the mutex sets that event so the first one
 * shows its window. If the event cannot be opened, the later process instead finds another process
 * with its own name and brings that process's main window to the front.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace VpnApp;

/// <summary>
/// Одна копия CyreTor: повторный запуск показывает уже открытое окно.
/// </summary>
public static class SingleInstance
{
    /// <summary>
    /// Held in a static field so the mutex handle stays open for the life of the process.
    /// </summary>
    private static Mutex? _mutex;

    public static bool TryAcquire()
    {
        _mutex = new Mutex(true, AppBranding.MutexName, out var createdNew);
        return createdNew;
    }

    /// <summary>Другой экземпляр уже запущен — просим его показать окно.</summary>
    public static void SignalShowExisting()
    {
        try
        {
            using var evt = EventWaitHandle.OpenExisting(ShowWindowEventName);
            evt.Set();
        }
        catch
        {
            // событие недоступно — убеждаемся, что окно на переднем плане
            ActivateExistingProcessWindow();
        }
    }

    public static void ListenForShow(Action showAction)
    {
        try
        {
            using var evt = new EventWaitHandle(false, EventResetMode.AutoReset, ShowWindowEventName);
            // An infinite timeout with executeOnlyOnce set to false re-arms the wait after every
            // signal; showAction runs on a thread-pool thread.
            ThreadPool.RegisterWaitForSingleObject(evt, (_, _) => showAction(), null, -1, false);
        }
        catch
        {
            // без named event просто один экземпляр
        }
    }

    private static void ActivateExistingProcessWindow()
    {
        var current = Process.GetCurrentProcess();
        foreach (var proc in Process.GetProcessesByName(current.ProcessName))
        {
            if (proc.Id == current.Id)
                continue;
            var hWnd = proc.MainWindowHandle;
            if (hWnd != nint.Zero)
            {
                ShowWindow(hWnd, SwRestore);
                SetForegroundWindow(hWnd);
                return;
            }
        }
    }

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);

    private const int SwRestore = 9;

    private const string ShowWindowEventName = AppBranding.ShowEventName;
}
