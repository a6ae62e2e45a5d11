/*
 * Pairs sent and received byte counts as one immutable value type.
 */
namespace SshTunnelManager.Modules.Tunnels.Application.DTO;

public readonly record struct TunnelTraffic(long BytesSent, long BytesReceived);
