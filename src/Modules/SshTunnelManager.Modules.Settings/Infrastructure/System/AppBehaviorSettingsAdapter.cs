using SshTunnelManager.Modules.Settings.Contracts;
using SshTunnelManager.Modules.Settings.Domain.Repository;

namespace SshTunnelManager.Modules.Settings.Infrastructure.System;

/// <summary>
/// Bridges the Settings module's private repository to the public contract,
/// keeping internal implementation details hidden.
/// </summary>
public sealed class AppBehaviorSettingsAdapter(
    IAppSettingsRepository appSettingsRepository
) : IAppBehaviorSettingsProvider
{
    /// <summary>
    /// All three flags are positional bools, so a swapped argument order would still compile; keep
    /// it matched to AppBehaviorSettings.
    /// </summary>
    public async Task<AppBehaviorSettings> GetAsync(CancellationToken cancellationToken)
    {
        var appSettings = await appSettingsRepository.GetAsync(cancellationToken);
        
        return new AppBehaviorSettings(
            appSettings.IsMinimizeToTrayOnClose,
            appSettings.IsStartMinimized,
            appSettings.IsAutoCheckForUpdates);
    }
}
