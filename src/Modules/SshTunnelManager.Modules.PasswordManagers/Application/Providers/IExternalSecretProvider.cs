using SshTunnelManager.Modules.PasswordManagers.Contracts;

namespace SshTunnelManager.Modules.PasswordManagers.Application.Providers;

/// <summary>
/// One kind of password manager. The configuration is the connection's ConfigJson; a reference built here carries
/// everything that <see cref="ResolveSecretAsync"/> needs to find the entry again.
/// </summary>
public interface IExternalSecretProvider
{
    ProviderName ProviderName { get; }

    Task<IReadOnlyList<PasswordManagerEntry>> ListEntriesAsync(string configJson, CancellationToken cancellationToken);

    ExternalSecretRef BuildSecretRef(string configJson, PasswordManagerEntry entry, string displayName);

    Task<string> ResolveSecretAsync(ExternalSecretRef reference, CancellationToken cancellationToken);

    /// <summary>Holds the master credential for the context (database or CLI) named by a MasterCredentialRequiredException.</summary>
    void ProvideCredential(string contextKey, string credential);
}

/// <summary>What <see cref="ExternalSecretRef.Reference"/> holds, as JSON: where the entry lives and its id there.</summary>
public sealed record ExternalEntryLocation(string Source, string EntryId);
