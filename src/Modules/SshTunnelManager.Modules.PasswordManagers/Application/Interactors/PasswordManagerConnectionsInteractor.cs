/*
 * Manages saved password manager connections by passing reads, saves and deletes to a repository,
 * while capping how many may exist according to the license. A save with a null id counts as
 * creating a new connection. It is refused when the limit message is non-null. That message comes
 * from comparing the repository's current count with the license maximum.
 */
using SshTunnelManager.Modules.Licensing.Contracts;
using SshTunnelManager.Modules.PasswordManagers.Contracts;
using SshTunnelManager.Modules.PasswordManagers.Domain.Entities;
using SshTunnelManager.Modules.PasswordManagers.Domain.Repositories;

namespace SshTunnelManager.Modules.PasswordManagers.Application.Interactors;

public sealed class PasswordManagerConnectionsInteractor
{
    private readonly IPasswordManagerConnectionRepository _repository;
    private readonly ILicenseStatusProvider _licenseStatusProvider;

    public PasswordManagerConnectionsInteractor(
        IPasswordManagerConnectionRepository repository,
        ILicenseStatusProvider licenseStatusProvider)
    {
        _repository = repository;
        _licenseStatusProvider = licenseStatusProvider;
    }

    public Task<IReadOnlyList<PasswordManagerConnection>> GetAllAsync(CancellationToken ct = default)
        => _repository.GetAllAsync(ct);

    public Task<PasswordManagerConnection> GetByIdAsync(Guid id, CancellationToken ct = default)
        => _repository.GetByIdAsync(id, ct);

    public async Task SaveAsync(
        Guid? id,
        ProviderName providerName,
        string displayName,
        string configJson,
        CancellationToken ct = default)
    {
        // Only creation is checked, so an edit to an existing connection still succeeds when the
        // limit is already reached.
        if (id is null)
        {
            var message = await GetLimitReachedMessageAsync(ct).ConfigureAwait(false);
            if (message is not null)
                throw new LicenseLimitReachedException(message);
        }

        // An id is generated only when none was supplied, which is the creation case.
        var connection = new PasswordManagerConnection
        {
            Id = id ?? Guid.NewGuid(),
            ProviderName = providerName,
            DisplayName = displayName,
            ConfigJson = configJson
        };

        await _repository.SaveAsync(connection, ct).ConfigureAwait(false);
    }

    public Task DeleteAsync(Guid id, CancellationToken ct = default)
        => _repository.DeleteAsync(id, ct);

    public async Task<LimitUsage> GetLimitUsageAsync(CancellationToken ct = default)
    {
        var limits = await _licenseStatusProvider.GetLimitsAsync(ct).ConfigureAwait(false);
        // Loads every connection just to take its count.
        var configuredCount = (await GetAllAsync(ct).ConfigureAwait(false)).Count;
        return new LimitUsage(configuredCount, limits.MaxPasswordManagers);
    }

    public async Task<string?> GetLimitReachedMessageAsync(CancellationToken ct = default)
    {
        var usage = await GetLimitUsageAsync(ct).ConfigureAwait(false);
        // Returns null unless the usage reports IsReached and carries a non-null Max to quote.
        if (usage is not { IsReached: true, Max: { } max })
            return null;

        // For example, Max 1 gives "up to 1 password manager configuration", and Max 3 gives the
        // plural.
        var noun = max == 1 ? "configuration" : "configurations";
        return $"The free version allows up to {max} password manager {noun}. Activate a license to add more.";
    }
}
