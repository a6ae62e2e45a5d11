namespace SshTunnelManager.Modules.PasswordManagers.Contracts;

/// <summary>
/// Provider-agnostic catalog abstraction consumed by external-secret pickers.
/// </summary>
public interface IPasswordManagerCatalog
{
    /// <summary>Returns the connection profiles for this provider.</summary>
    Task<IReadOnlyList<PasswordManagerConnectionSummary>> GetConnectionsAsync(
        CancellationToken cancellationToken);

    /// <summary>
    /// connectionId is a summary Id returned by GetConnectionsAsync for this provider.
    /// </summary>
    Task<IReadOnlyList<PasswordManagerEntry>> ListEntriesAsync(
        Guid connectionId,
        CancellationToken cancellationToken);

    /// <summary>
    /// Turns an entry picked from ListEntriesAsync into the reference that ResolveSecretAsync
    /// accepts.
    /// </summary>
    Task<ExternalSecretRef> BuildSecretRefAsync(
        Guid connectionId,
        PasswordManagerEntry entry,
        CancellationToken cancellationToken);

    /// <summary>
    /// Resolves the secret string behind an <see cref="ExternalSecretRef"/>. Throws
    /// <see cref="MasterCredentialRequiredException"/> when the catalog connection has no in-memory
    /// master credential and the caller should prompt before retrying.
    /// </summary>
    Task<string> ResolveSecretAsync(
        ExternalSecretRef reference,
        CancellationToken cancellationToken);

    /// <summary>
    /// Supplies the master credential for the provider/context pair raised in a
    /// <see cref="MasterCredentialRequiredException"/>.
    /// </summary>
    void ProvideCredential(ProviderName providerName, string contextKey, string credential);
}
