/*
 * Loads and saves the application settings as one whole AppSettings object.
 */
using SshTunnelManager.Modules.Settings.Domain.Entity;

namespace SshTunnelManager.Modules.Settings.Domain.Repository;

public interface IAppSettingsRepository
{
    Task<AppSettings> GetAsync(CancellationToken cancellationToken);

    Task SaveAsync(AppSettings settings, CancellationToken cancellationToken);
}
