/*
 * Carries the three behavior flags that SettingsInteractor.SaveAsync copies into stored settings.
 */
namespace SshTunnelManager.Modules.Settings.Application.DTO;

public record AppSettingsDraft(
    bool IsMinimizeToTrayOnClose,
    bool IsStartMinimized,
    bool IsAutoCheckForUpdates);
