namespace SshTunnelManager.Modules.PasswordManagers.Contracts;

/// <summary>Thrown when a password-manager provider needs the master credential before it can continue.</summary>
public sealed class MasterCredentialRequiredException(
    ProviderName providerName,
    string contextKey,
    string message,
    Exception innerException)
    : Exception(message, innerException)
{
    public ProviderName ProviderName { get; } = providerName;

    /// <summary>
    /// Pass this key and ProviderName to ProvideCredential, then retry ResolveSecretAsync.
    /// </summary>
    public string ContextKey { get; } = contextKey;
}
