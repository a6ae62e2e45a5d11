namespace SshTunnelManager.Shared.System.Autostart;

public interface IAutostartService
{
    Task<bool> IsEnabledAsync();

    Task EnableAsync();

    Task DisableAsync();
}
