/*
 * Contract for reading AppBehaviorSettings asynchronously.
 */
namespace SshTunnelManager.Modules.Settings.Contracts;

public interface IAppBehaviorSettingsProvider
{
    /// <summary>
    /// Callers may omit the token, which then defaults to none.
    /// </summary>
    Task<AppBehaviorSettings> GetAsync(CancellationToken cancellationToken = default);
}
