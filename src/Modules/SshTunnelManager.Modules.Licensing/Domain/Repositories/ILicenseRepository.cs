/*
 * Holds at most one license: no call takes a key or id, so each call acts on the single stored
 * license.
 */
using SshTunnelManager.Modules.Licensing.Domain.Entities;

namespace SshTunnelManager.Modules.Licensing.Domain.Repositories;

public interface ILicenseRepository
{
    Task<StoredLicense?> GetAsync(CancellationToken cancellationToken);

    Task SaveAsync(StoredLicense license, CancellationToken cancellationToken);

    Task DeleteAsync(CancellationToken cancellationToken);
}
