/*
 * Mutable behavior flags: new instances don't start minimized, but do minimize to tray and check
 * for updates.
 */
namespace SshTunnelManager.Modules.Settings.Domain.Entity;

public class AppSettings
{
    public bool IsStartMinimized { get; set; } = false;

    public bool IsMinimizeToTrayOnClose { get; set; } = true;

    public bool IsAutoCheckForUpdates { get; set; } = true;
}
