using SshTunnelManager.Modules.SshHosts.Contracts;

namespace SshTunnelManager.Modules.Tunnels.UI.ViewModels;

/// <summary>
/// A saved SSH host offered in the tunnel form, with the route the tunnel would take through it.
/// </summary>
public sealed record TunnelSshHostOption(SshHostId Id, string DisplayName, string RouteDisplay)
{
    public static TunnelSshHostOption From(SshHostSummary summary) =>
        new(summary.Id, $"{summary.Name} ({summary.Endpoint})", summary.Route);

    public override string ToString() => DisplayName;
}
