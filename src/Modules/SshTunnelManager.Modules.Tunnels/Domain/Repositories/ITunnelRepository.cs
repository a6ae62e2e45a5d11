/*
 * Persistence of tunnels: read all or one by id, add, update, and delete by id. GetByIdAsync may
 * return null when no tunnel has that id.
 */
using SshTunnelManager.Modules.Tunnels.Domain.Entities;
using SshTunnelManager.Modules.Tunnels.Domain.ValueObjects;

namespace SshTunnelManager.Modules.Tunnels.Domain.Repositories;

public interface ITunnelRepository
{
    Task<IReadOnlyList<Tunnel>> GetAllAsync(CancellationToken cancellationToken);

    Task<Tunnel?> GetByIdAsync(TunnelId id, CancellationToken cancellationToken);

    Task AddAsync(Tunnel tunnel, CancellationToken cancellationToken);

    Task UpdateAsync(Tunnel tunnel, CancellationToken cancellationToken);

    Task DeleteAsync(TunnelId id, CancellationToken cancellationToken);
}
