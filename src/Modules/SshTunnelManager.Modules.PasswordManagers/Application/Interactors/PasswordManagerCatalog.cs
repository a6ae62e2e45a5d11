/*
 * Routes password manager requests from stored connections to the matching secret provider.
 * Listing entries and building secret references first load the connection by id from the
 * repository. They then pick the provider from the registry by the connection's ProviderName and
 * hand it the connection's ConfigJson. Resolving a secret skips the repository and uses the
 * reference's own ProviderName. A missing connection or provider raises InvalidOperationException,
 * except when handing over a credential, where an unknown provider is ignored.
 */
using SshTunnelManager.Modules.PasswordManagers.Application.Providers;
using SshTunnelManager.Modules.PasswordManagers.Contracts;
using SshTunnelManager.Modules.PasswordManagers.Domain.Entities;
using SshTunnelManager.Modules.PasswordManagers.Domain.Repositories;

namespace SshTunnelManager.Modules.PasswordManagers.Application.Interactors;

public sealed class PasswordManagerCatalog : IPasswordManagerCatalog
{
    private readonly IPasswordManagerConnectionRepository _connectionRepository;
    private readonly ExternalSecretProviderRegistry _providerRegistry;

    public PasswordManagerCatalog(
        IPasswordManagerConnectionRepository connectionRepository,
        ExternalSecretProviderRegistry providerRegistry)
    {
        _connectionRepository = connectionRepository;
        _providerRegistry = providerRegistry;
    }

    /// <summary>
    /// Projects each stored connection to its Id, ProviderName and DisplayName only, so ConfigJson
    /// is left out of the summaries; an empty repository gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<PasswordManagerConnectionSummary>> GetConnectionsAsync(
        CancellationToken cancellationToken)
    {
        IReadOnlyList<PasswordManagerConnection> connections = await _connectionRepository.GetAllAsync(cancellationToken);
        return connections
            .Select(c => new PasswordManagerConnectionSummary(c.Id, c.ProviderName, c.DisplayName))
            .ToList();
    }

    public async Task<IReadOnlyList<PasswordManagerEntry>> ListEntriesAsync(Guid connectionId,
        CancellationToken cancellationToken)
    {
        PasswordManagerConnection connection = await GetConnectionOrThrowAsync(connectionId, cancellationToken);
        IExternalSecretProvider provider = GetProviderOrThrow(connection.ProviderName);
        return await provider.ListEntriesAsync(connection.ConfigJson, cancellationToken);
    }

    /// <summary>
    /// Uses the same connection and provider lookup as ListEntriesAsync; the provider call itself
    /// is synchronous and also receives the connection's DisplayName.
    /// </summary>
    public async Task<ExternalSecretRef> BuildSecretRefAsync(Guid connectionId, PasswordManagerEntry entry,
        CancellationToken cancellationToken)
    {
        PasswordManagerConnection connection = await GetConnectionOrThrowAsync(connectionId, cancellationToken);
        IExternalSecretProvider provider = GetProviderOrThrow(connection.ProviderName);
        return provider.BuildSecretRef(connection.ConfigJson, entry, connection.DisplayName);
    }

    /// <summary>
    /// Not async: the provider's task is returned as is, and no stored connection is looked up, so
    /// only the reference's ProviderName needs a registered provider.
    /// </summary>
    public Task<string> ResolveSecretAsync(ExternalSecretRef reference, CancellationToken cancellationToken)
    {
        IExternalSecretProvider provider = GetProviderOrThrow(reference.ProviderName);
        return provider.ResolveSecretAsync(reference, cancellationToken);
    }

    public void ProvideCredential(ProviderName providerName, string contextKey, string credential)
    {
        IExternalSecretProvider? provider = _providerRegistry.Find(providerName);
        // The null-conditional call turns an unregistered provider into a no-op instead of an
        // exception.
        provider?.ProvideCredential(contextKey, credential);
    }

    private async Task<PasswordManagerConnection> GetConnectionOrThrowAsync(Guid id, CancellationToken ct)
    {
        PasswordManagerConnection? connection = await _connectionRepository.GetByIdAsync(id, ct);
        // A null result from the repository becomes an InvalidOperationException that names the
        // missing id.
        return connection ?? throw new InvalidOperationException($"Connection {id} not found.");
    }

    private IExternalSecretProvider GetProviderOrThrow(ProviderName providerName)
    {
        IExternalSecretProvider? provider = _providerRegistry.Find(providerName);
        return provider ?? throw new InvalidOperationException($"No provider registered for '{providerName}'.");
    }
}
