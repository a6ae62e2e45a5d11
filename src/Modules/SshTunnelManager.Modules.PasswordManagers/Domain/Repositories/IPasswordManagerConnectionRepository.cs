/*
 * Declares storage for password manager connections addressed by Guid id: list all of them, fetch
 * one (null when none matches), save one, and delete by id.
 */
using SshTunnelManager.Modules.PasswordManagers.Domain.Entities;

namespace SshTunnelManager.Modules.PasswordManagers.Domain.Repositories;

public interface IPasswordManagerConnectionRepository
{
    Task<IReadOnlyList<PasswordManagerConnection>> GetAllAsync(CancellationToken cancellationToken);

    Task<PasswordManagerConnection?> GetByIdAsync(Guid id, CancellationToken cancellationToken);

    Task SaveAsync(PasswordManagerConnection connection, CancellationToken cancellationToken);

    Task DeleteAsync(Guid id, CancellationToken cancellationToken);
}
