/*
 * Holds a tunnel's settings as one record compared by value; Id is nullable, so a draft can exist
 * without one.
 */
using SshTunnelManager.Modules.SshHosts.Contracts;
using SshTunnelManager.Modules.Tunnels.Domain.ValueObjects;
using SshTunnelManager.Modules.Tunnels.Domain.Enums;

namespace SshTunnelManager.Modules.Tunnels.Application.DTO;

/// <summary>
/// Ports are plain ints with no range check here.
/// </summary>
public record TunnelDraft(
    TunnelId? Id,
    string Name,
    string Group,
    SshHostId SshHostId,
    TunnelType Type,
    string LocalHost,
    int LocalPort,
    string RemoteHost,
    int RemotePort,
    bool IsFavorite,
    bool IsAutostart
);
