/*
 * Persistence of saved SSH hosts: read all or one by id, add, update, and delete by id.
 * GetByIdAsync may return null when no host has that id.
 */
using SshTunnelManager.Modules.SshHosts.Contracts;
using SshTunnelManager.Modules.SshHosts.Domain.Entities;

namespace SshTunnelManager.Modules.SshHosts.Domain.Repositories;

public interface ISshHostRepository
{
    Task<IReadOnlyList<SshHost>> GetAllAsync(CancellationToken cancellationToken);

    Task<SshHost?> GetByIdAsync(SshHostId id, CancellationToken cancellationToken);

    Task AddAsync(SshHost sshHost, CancellationToken cancellationToken);

    Task UpdateAsync(SshHost sshHost, CancellationToken cancellationToken);

    Task DeleteAsync(SshHostId id, CancellationToken cancellationToken);
}
