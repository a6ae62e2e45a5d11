/*
 * Sets which parts of each tunnel list entry are shown; every column and badge is visible until
 * saved preferences turn it off.
 */
namespace SshTunnelManager.Modules.Tunnels.Domain.Entities;

public sealed class TunnelListPreferences
{
    public bool ShowSshHost { get; set; } = true;

    public bool ShowForwarding { get; set; } = true;

    public bool ShowTraffic { get; set; } = true;

    public bool ShowFlags { get; set; } = true;

    public bool ShowTypeBadge { get; set; } = true;

    public bool ShowStatusBadge { get; set; } = true;
}
