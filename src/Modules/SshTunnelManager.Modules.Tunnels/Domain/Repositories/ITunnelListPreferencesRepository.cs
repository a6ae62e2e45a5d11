/*
 * Loads and saves the tunnel list preferences, such as which parts each tunnel row shows.
 */
using SshTunnelManager.Modules.Tunnels.Domain.Entities;

namespace SshTunnelManager.Modules.Tunnels.Domain.Repositories;

public interface ITunnelListPreferencesRepository
{
    Task<TunnelListPreferences> GetAsync(CancellationToken cancellationToken);

    Task SaveAsync(TunnelListPreferences preferences, CancellationToken cancellationToken);
}
