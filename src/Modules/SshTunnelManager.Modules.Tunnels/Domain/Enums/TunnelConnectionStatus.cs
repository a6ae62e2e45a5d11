/*
 * The states a tunnel's connection can be in, including reconnecting and error.
 */
namespace SshTunnelManager.Modules.Tunnels.Domain.Enums;

public enum TunnelConnectionStatus
{
    Disconnected,
    Connecting,
    Connected,
    Reconnecting,
    Error,
}
