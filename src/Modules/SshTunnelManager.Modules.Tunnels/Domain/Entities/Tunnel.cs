/*
 * Describes one saved SSH tunnel: its id, name, the SSH host it runs through, its endpoints, type,
 * optional group, and favorite and autostart flags. JsonTunnelRepository stores these in the
 * tunnels file.
 */
using SshTunnelManager.Modules.SshHosts.Contracts;
using SshTunnelManager.Modules.Tunnels.Domain.Enums;
using SshTunnelManager.Modules.Tunnels.Domain.ValueObjects;

namespace SshTunnelManager.Modules.Tunnels.Domain.Entities;

public sealed class Tunnel
{
    public required TunnelId Id { get; set; }

    public required string Name { get; set; }

    public required SshHostId SshHostId { get; set; }

    public required PortBinding Binding { get; set; }

    public required TunnelType Type { get; set; }

    public string? Group { get; set; }

    public bool IsFavorite { get; set; }

    public bool IsAutostart { get; set; }

    /// <summary>
    /// The local host and port are required. On the remote side only the port is required, and
    /// RemoteHost may be null.
    /// </summary>
    public sealed class PortBinding
    {
        public required string LocalHost { get; set; }

        public required int LocalPort { get; set; }

        public string? RemoteHost { get; set; }

        public required int RemotePort { get; set; }
    }
}
