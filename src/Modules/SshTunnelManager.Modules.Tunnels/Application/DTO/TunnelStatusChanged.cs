/*
 * Reports a tunnel's new connection status; the error message defaults to null when omitted.
 */
using SshTunnelManager.Modules.Tunnels.Domain.ValueObjects;
using SshTunnelManager.Modules.Tunnels.Domain.Enums;

namespace SshTunnelManager.Modules.Tunnels.Application.DTO;

public sealed record TunnelStatusChanged(TunnelId Id, TunnelConnectionStatus Status, string? ErrorMessage = null);
