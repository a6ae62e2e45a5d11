/*
 * JSON document wrapper for the list preferences, stored with a schema version that defaults to 1.
 */
using SshTunnelManager.Modules.Tunnels.Domain.Entities;

namespace SshTunnelManager.Modules.Tunnels.Infrastructure.Persistence.Repositories;

public sealed class TunnelListPreferencesFile
{
    public int SchemaVersion { get; set; } = 1;

    public TunnelListPreferences Preferences { get; set; } = new();
}
