/*
 * Tags each log entry with a source: the app, the tunnel, or the service.
 */
namespace VpnApp;

public enum LogChannel
{
    App,
    Tunnel,
    Service,
}
