/*
 * Root object kept by the file store: a schema version, defaulting to 1, wrapping the settings.
 */
using SshTunnelManager.Modules.Settings.Domain.Entity;

namespace SshTunnelManager.Modules.Settings.Infrastructure.Persistence.Repository;

public class AppSettingsFile
{
    public int SchemaVersion { get; set; } = 1;
    
    public AppSettings AppSettings { get; set; } =  new AppSettings();
}
