using SshTunnelManager.Modules.SshHosts.Contracts;
using SshTunnelManager.Modules.SshHosts.Domain.Entities;
using SshTunnelManager.Modules.SshHosts.Domain.Repositories;
using SshTunnelManager.Modules.SshHosts.Application.DTO;
using SshTunnelManager.Modules.PasswordManagers.Contracts;
using SshTunnelManager.Modules.Licensing.Contracts;
using SshTunnelManager.Shared.Security;

namespace SshTunnelManager.Modules.SshHosts.Application.Interactors;

/// <summary>
///     CRUD of the SSH hosts. The password stays in the encrypted store: the repository persists the
///     host without it, the secret goes through the secret store. Before each deletion every
///     module that references a host is consulted: an in-use host is not deleted, but the usages are
///     reported.
/// </summary>
public class SshHostsInteractor : ISshHostCatalog
{
    private const int MaxRouteLength = 16;

    private readonly ISshHostRepository _sshHostRepository;
    private readonly ISecretStore _secretStore;
    private readonly IPasswordManagerCatalog _passwordManagerCatalog;
    private readonly IEnumerable<ISshHostUsageProvider> _usageProviders;
    private readonly ILicenseStatusProvider _licenseStatusProvider;

    public SshHostsInteractor(
        ISshHostRepository sshHostRepository,
        ISecretStore secretStore,
        IPasswordManagerCatalog passwordManagerCatalog,
        IEnumerable<ISshHostUsageProvider> usageProviders,
        ILicenseStatusProvider licenseStatusProvider)
    {
        _sshHostRepository = sshHostRepository;
        _secretStore = secretStore;
        _passwordManagerCatalog = passwordManagerCatalog;
        _usageProviders = usageProviders;
        _licenseStatusProvider = licenseStatusProvider;
    }

    /// <summary>Returns all SSH hosts from the repository.</summary>
    public Task<IReadOnlyList<SshHost>> GetAllAsync(CancellationToken cancellationToken)
    {
        return _sshHostRepository.GetAllAsync(cancellationToken);
    }

    /// <summary>Looks up the SSH host in the repository.</summary>
    public Task<SshHost?> GetByIdAsync(SshHostId id, CancellationToken cancellationToken = default)
    {
        return _sshHostRepository.GetByIdAsync(id, cancellationToken);
    }

    /// <summary>Returns the secret of the SSH host (its password, or the passphrase of its key).</summary>
    public Task<string?> GetSecretAsync(SshHostId id, CancellationToken cancellationToken = default)
    {
        return _secretStore.GetAsync(SecretKey(id), cancellationToken);
    }

    /// <summary>
    ///     The hosts that can act as the <b>ProxyJump</b> (<c>-J</c>) of a host being edited: all the
    ///     hosts except the edited one and the ones whose own chain is reached through it, because
    ///     picking any of them would form a cycle. Without this filter, the cycle would only be
    ///     rejected on saving. Case of a new host: all of them.
    /// </summary>
    public async Task<IReadOnlyList<SshHost>> GetProxyJumpCandidatesAsync(SshHostId? editedId,
        CancellationToken cancellationToken = default)
    {
        var all = await GetAllAsync(cancellationToken);
        if (editedId is not { } id)
        {
            return all;
        }

        var byId = all.ToDictionary(sshHost => sshHost.Id);

        return all
            .Where(candidate => !RoutePassesThrough(candidate.Id, id, byId))
            .ToList();
    }

    /// <summary>
    ///     Those that are using an SSH host, described for the user: an SSH host that has this one as
    ///     <i>connect via</i>, and the tunnels of the tunnels module. Empty if it can be deleted.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetUsagesAsync(SshHostId id, CancellationToken cancellationToken)
    {
        var allSshHosts = await GetAllAsync(cancellationToken);

        var usages = allSshHosts
            .Where(sshHost => sshHost.ProxyJumpId == id)
            .Select(sshHost => $"SSH host '{sshHost.Name}'")
            .ToList();

        foreach (var usageProvider in _usageProviders)
        {
            usages.AddRange(await usageProvider.GetUsagesAsync(id, cancellationToken));
        }

        return usages;
    }

    /// <summary>
    ///     How many SSH hosts exist against the maximum the current license allows.
    ///     Editing an existing host never adds to the count.
    /// </summary>
    public async Task<LimitUsage> GetLimitUsageAsync(CancellationToken cancellationToken)
    {
        var limits = await _licenseStatusProvider.GetLimitsAsync(cancellationToken);
        var allSshHosts = await GetAllAsync(cancellationToken);

        return new LimitUsage(allSshHosts.Count, limits.MaxSshHosts);
    }

    /// <summary>
    ///     The message telling the license limit is reached for a new SSH host, or <c>null</c> if
    ///     one more can be added. It is the message of <see cref="LicenseLimitReachedException"/>.
    /// </summary>
    public async Task<string?> GetLimitReachedMessageAsync(CancellationToken cancellationToken = default)
    {
        var limitUsage = await GetLimitUsageAsync(cancellationToken);

        return limitUsage is { IsReached: true, Max: {} max }
            ? $"The free version allows up to {max} {(max == 1 ? "SSH host" : "SSH hosts")}. " +
              "Activate a license to add more."
            : null;
    }

    /// <summary>
    ///     Adds (<see cref="SshHostDraft.Id"/> null) or updates an SSH host. The secret goes to the
    ///     secret store: the password in password mode, or the passphrase of the key in key mode. In
    ///     linked mode (the host reads it from a <i>password manager</i>) no secret is
    ///     stored - the plain one of the draft, if any, is discarded. A draft whose <b>connect via</b>
    ///     host does not exist or that forms a cycle with it is not saved. Throws
    ///     <see cref="LicenseLimitReachedException"/> when adding a host past the license limit.
    /// </summary>
    public async Task<SshHost> SaveAsync(SshHostDraft draft, CancellationToken cancellationToken = default)
    {
        if (draft.Id is null && await GetLimitReachedMessageAsync(cancellationToken) is { } limitMessage)
        {
            throw new LicenseLimitReachedException(limitMessage);
        }

        var hostId = draft.Id ?? SshHostId.New();

        if (draft.ProxyJumpId is { } proxyJumpId)
        {
            var byId = (await GetAllAsync(cancellationToken))
                .ToDictionary(c => c.Id);

            if (!byId.ContainsKey(proxyJumpId))
            {
                throw new InvalidOperationException("The selected 'connect via' host no longer exists.");
            }

            if (RoutePassesThrough(proxyJumpId, hostId, byId))
            {
                throw new InvalidOperationException("An SSH host cannot be reached through itself.");
            }
        }

        var sshHost = new SshHost
        {
            Id = hostId,
            Name = draft.Name,
            Host = draft.Host,
            Port = draft.Port,
            User = draft.User,
            AuthMethod = draft.AuthMethod,
            PrivateKeyPath = draft.AuthMethod == SshHostAuthMethod.PrivateKey ? draft.PrivateKeyPath : null,
            LinkedSecretRef = draft.LinkedSecretRef,
            ProxyJumpId = draft.ProxyJumpId
        };

        if (draft.Id is null)
        {
            await _sshHostRepository.AddAsync(sshHost, cancellationToken);
        }
        else
        {
            await _sshHostRepository.UpdateAsync(sshHost, cancellationToken);
        }

        var plainSecret = draft.AuthMethod == SshHostAuthMethod.PrivateKey
            ? draft.PlainPrivateKeyPassphrase
            : draft.PlainPassword;

        if (draft.LinkedSecretRef is null && !string.IsNullOrEmpty(plainSecret))
        {
            await _secretStore.SetAsync(SecretKey(hostId), plainSecret, cancellationToken);
        }
        else
        {
            await _secretStore.DeleteAsync(SecretKey(hostId), cancellationToken);
        }

        return sshHost;
    }

    /// <summary>
    ///     Deletes the SSH host and its secret, if nothing is using it. Throws
    ///     <see cref="InvalidOperationException"/> naming the usages when it is in use - the deletion is
    ///     blocked outright instead of leaving dangling references.
    /// </summary>
    public async Task DeleteAsync(SshHostId id, CancellationToken cancellationToken)
    {
        var usages = await GetUsagesAsync(id, cancellationToken);

        if (usages.Count > 0)
        {
            throw new InvalidOperationException(
                "The SSH host is used by: " + string.Join(", ", usages) + ".");
        }

        await _sshHostRepository.DeleteAsync(id, cancellationToken);
        await _secretStore.DeleteAsync(SecretKey(id), cancellationToken);
    }

    /// <summary>
    ///     All the hosts, for the wizard and the editors: name, endpoint and route.
    ///     Alphabetical, ignoring case.
    /// </summary>
    public async Task<IReadOnlyList<SshHostSummary>> GetSummariesAsync(CancellationToken cancellationToken)
    {
        var sshHosts = await GetAllAsync(cancellationToken);
        var byId = sshHosts.ToDictionary(sshHost => sshHost.Id);

        return sshHosts
            .OrderBy(sshHost => sshHost.Name, StringComparer.OrdinalIgnoreCase)
            .Select(sshHost =>
                new SshHostSummary(sshHost.Id, sshHost.Name, sshHost.Endpoint, DescribeRoute(sshHost, byId)))
            .ToList();
    }

    /// <summary>
    ///     The route to an SSH host: its chain of <i>ProxyJump</i> hosts, the outermost one first and the
    ///     host itself last, each hop with its password already resolved. Fails when the chain does not
    ///     resolve or forms a cycle, and - for an SSH host whose secret is read from a password manager
    ///     - when it cannot be read.
    /// </summary>
    public async Task<IReadOnlyList<SshHop>> ResolveRouteAsync(SshHostId id,
        CancellationToken cancellationToken)
    {
        var byId = (await GetAllAsync(cancellationToken)).ToDictionary(sshHost => sshHost.Id);

        var chain = new List<SshHost>();
        SshHostId? currentId = id;

        while (currentId is { } current)
        {
            if (!byId.TryGetValue(current, out var sshHost))
            {
                throw new InvalidOperationException(chain.Count == 0
                    ? "The SSH host of this tunnel no longer exists."
                    : $"SSH host '{chain[^1].Name}' is reached through a host that no longer exists.");
            }

            if (chain.Count >= MaxRouteLength || chain.Contains(sshHost))
            {
                throw new InvalidOperationException($"The route to SSH host '{sshHost.Name}' contains a cycle.");
            }

            chain.Add(sshHost);
            currentId = sshHost.ProxyJumpId;
        }

        chain.Reverse();

        var hops = new List<SshHop>(chain.Count);
        foreach (var sshHost in chain)
        {
            hops.Add(new SshHop(sshHost.Name, sshHost.Host, sshHost.Port, sshHost.User,
                sshHost.AuthMethod, sshHost.PrivateKeyPath, await ResolveSecretAsync(sshHost, cancellationToken)));
        }

        return hops;
    }

    /// <summary>
    ///     The route to an SSH host as a short string: those of its chain of <i>ProxyJump</i> that are
    ///     resolved right there, and the SSH host itself (<c>bastion → lab-server</c>); a direct SSH host
    ///     gives just its own name. A chain whose host has been deleted
    ///     stops at the last host that the dictionary resolves: at that point the connection fails, but
    ///     listing a tunnel in the dashboard should not.
    /// </summary>
    public static string? DescribeRoute(SshHost sshHost,
        IReadOnlyDictionary<SshHostId, SshHost> byId)
    {
        var chain = new List<string> { sshHost.Name };
        var visited = new HashSet<SshHostId> { sshHost.Id };
        var proxyJumpId = sshHost.ProxyJumpId;
        while (proxyJumpId is { } current
               && visited.Add(current)
               && byId.TryGetValue(current, out var via))
        {
            chain.Add(via.Name);
            proxyJumpId = via.ProxyJumpId;
        }

        chain.Reverse();
        return string.Join(" → ", chain);
    }

    /// <summary>
    ///     The secret of an SSH host: read from its <i>password manager</i> in linked mode,
    ///     or the one of the secret store. A store that cannot hand the secret over - locked, or
    ///     otherwise unavailable - is reported naming the SSH host together with the store's message;
    ///     cancellation and the master-credential exceptions pass through untouched.
    /// </summary>
    private async Task<string?> ResolveSecretAsync(SshHost sshHost, CancellationToken cancellationToken)
    {
        try
        {
            return sshHost.LinkedSecretRef is { } linkedSecretRef
                ? await _passwordManagerCatalog.ResolveSecretAsync(linkedSecretRef, cancellationToken)
                : await _secretStore.GetAsync(SecretKey(sshHost.Id), cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException
                                              and not MasterCredentialRequiredException
                                              and not InvalidMasterCredentialException)
        {
            throw new InvalidOperationException(
                $"SSH host '{sshHost.Name}': cannot read the secret: {exception.Message}", exception);
        }
    }

    /// <summary>
    ///     Whether the route from <paramref name="startId"/> goes through <paramref name="searchedId"/>.
    ///     Walks the chain with a guard against dictionaries that already contain a cycle.
    /// </summary>
    private static bool RoutePassesThrough(SshHostId startId, SshHostId searchedId,
        IReadOnlyDictionary<SshHostId, SshHost> byId)
    {
        var visited = new HashSet<SshHostId>();
        SshHostId? currentId = startId;

        while (currentId is { } current)
        {
            if (current == searchedId)
            {
                return true;
            }

            if (!visited.Add(current))
            {
                return true;
            }

            currentId = byId.TryGetValue(current, out var sshHost) ? sshHost.ProxyJumpId : null;
        }

        return false;
    }

    /// <summary>Key of the secret of an SSH host in the secret store, per id so it survives a rename.</summary>
    private static string SecretKey(SshHostId id) => $"ssh-host:{id}";
}
