/*
 * Loads settings straight from the repository and saves them by copying a draft's three flags into
 * a new AppSettings that the repository then persists.
 */
using SshTunnelManager.Modules.Settings.Application.DTO;
using SshTunnelManager.Modules.Settings.Domain.Entity;
using SshTunnelManager.Modules.Settings.Domain.Repository;

namespace SshTunnelManager.Modules.Settings.Application.Interactors;

public class SettingsInteractor
{
    private readonly IAppSettingsRepository _appSettingsRepository;
    public SettingsInteractor(IAppSettingsRepository appSettingsRepository)
    {
        _appSettingsRepository = appSettingsRepository;
    }
    
    public Task<AppSettings> LoadAsync(
        CancellationToken cancellationToken)
    {
        // Passes the repository's task through without an async wrapper.
        return _appSettingsRepository.GetAsync(cancellationToken);
    }
    
    public async Task SaveAsync(
        AppSettingsDraft appSettingsDraft,
        CancellationToken cancellationToken)
    {
        // A fresh entity is built rather than a loaded one edited, so every saved flag comes from
        // the draft.
        var appSettings = new AppSettings()
        {
            IsMinimizeToTrayOnClose = appSettingsDraft.IsMinimizeToTrayOnClose,
            IsStartMinimized = appSettingsDraft.IsStartMinimized,
            IsAutoCheckForUpdates = appSettingsDraft.IsAutoCheckForUpdates
        };
        
        await _appSettingsRepository.SaveAsync(appSettings, cancellationToken);
    }

}
