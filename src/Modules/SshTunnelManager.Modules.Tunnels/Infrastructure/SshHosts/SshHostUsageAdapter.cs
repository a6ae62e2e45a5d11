using SshTunnelManager.Modules.SshHosts.Contracts;
using SshTunnelManager.Modules.Tunnels.Domain.Repositories;

namespace SshTunnelManager.Modules.Tunnels.Infrastructure.SshHosts;

/// <summary>
/// Reports the tunnels routed through an SSH host so the hosts module can block removing
/// a host that is still in use. Resolved by id only — never touches the hosts module's UI.
/// </summary>
public sealed class SshHostUsageAdapter : ISshHostUsageProvider
{
    private readonly ITunnelRepository _tunnelRepository;

    public SshHostUsageAdapter(ITunnelRepository tunnelRepository)
    {
        _tunnelRepository = tunnelRepository;
    }

    public async Task<IReadOnlyList<string>> GetUsagesAsync(SshHostId id, CancellationToken cancellationToken)
    {
        // Every tunnel is loaded and filtered in memory, so cost grows with total tunnel count.
        var tunnels = await _tunnelRepository.GetAllAsync(cancellationToken);

        // One label per matching tunnel; an empty list means no tunnel uses the host.
        return tunnels
               .Where(tunnel => tunnel.SshHostId == id)
               .Select(tunnel => $"tunnel '{tunnel.Name}'")
               .ToList();
    }
}
