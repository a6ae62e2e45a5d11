/*
 * Exception that wraps the underlying failure and carries the provider and context key whose
 * master credential was rejected.
 */
namespace SshTunnelManager.Modules.PasswordManagers.Contracts;

/// <summary>Thrown when the master credential is wrong.</summary>
public sealed class InvalidMasterCredentialException(
    ProviderName providerName,
    string contextKey,
    string message,
    Exception innerException)
    : Exception(message, innerException)
{
    public ProviderName ProviderName { get; } = providerName;

    public string ContextKey { get; } = contextKey;
}
