/*
 * Indexes the injected secret providers by their ProviderName so the catalog can look them up by
 * name.
 */
using SshTunnelManager.Modules.PasswordManagers.Contracts;

namespace SshTunnelManager.Modules.PasswordManagers.Application.Providers;

public class ExternalSecretProviderRegistry
{
    private readonly Dictionary<ProviderName, IExternalSecretProvider> _providers;

    public ExternalSecretProviderRegistry(IEnumerable<IExternalSecretProvider> providers)
    {
        // ToDictionary throws ArgumentException when two providers report the same ProviderName,
        // so each name can be registered only once.
        _providers = providers.ToDictionary(p => p.ProviderName);
    }

    public IExternalSecretProvider? Find(ProviderName providerName)
    {
        // An unknown name returns null rather than throwing, and callers decide whether that is an
        // error.
        return _providers.GetValueOrDefault(providerName);
    }

    public IReadOnlyList<IExternalSecretProvider> All => _providers.Values.ToList();
}
