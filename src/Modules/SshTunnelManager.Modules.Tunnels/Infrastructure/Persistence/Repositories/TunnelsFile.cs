/*
 * JSON document holding every saved tunnel, with schema version 1 and an empty list by default.
 */
using SshTunnelManager.Modules.Tunnels.Domain.Entities;

namespace SshTunnelManager.Modules.Tunnels.Infrastructure.Persistence.Repositories;

public sealed class TunnelsFile
{
    public int SchemaVersion { get; set; } = 1;

    public List<Tunnel> Tunnels { get; set; } = [];
}
