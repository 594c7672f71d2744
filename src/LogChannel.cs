using System.Windows;
using System.Windows.Threading;

namespace VpnApp;

public enum LogChannel
{
    App,
    Tunnel,
    Service,
}
