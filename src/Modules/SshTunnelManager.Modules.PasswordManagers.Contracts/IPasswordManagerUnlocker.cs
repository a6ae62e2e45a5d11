namespace SshTunnelManager.Modules.PasswordManagers.Contracts;

/// <summary>
/// Contract for running a vault operation under the busy-overlay + unlock-prompt-on-
/// <see cref="MasterCredentialRequiredException"/> recovery loop.
/// </summary>
public interface IPasswordManagerUnlocker
{
    Task<bool> TryRunAsync(
        Func<CancellationToken, Task> work,
        UnlockOptions options,
        CancellationToken cancellationToken = default);

    Task<T?> TryRunAsync<T>(
        Func<CancellationToken, Task<T>> work,
        UnlockOptions options,
        CancellationToken cancellationToken = default) where T : class;
}
