namespace SshTunnelManager.Modules.PasswordManagers.Contracts;

/// <summary>
/// Provider-agnostic external-secret picker modal. Implementations resolve a single
/// <see cref="ExternalSecretRef"/>.
/// </summary>
public interface IExternalSecretPicker
{
    Task<ExternalSecretRef?> PickAsync(CancellationToken cancellationToken = default);
}
