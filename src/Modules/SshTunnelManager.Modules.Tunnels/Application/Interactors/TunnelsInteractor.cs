/*
 * Coordinates tunnel definitions, license limits and live connection state. Reads and writes go to
 * the tunnel and list-preference repositories. Starting, stopping and traffic queries go to the
 * SSH tunnel service, after the host catalog resolves a route of hops. Saves and deletes emit a
 * signal on TunnelsChanged. Status events from the service are merged with locally raised start
 * failures into one stream, and the constructor subscribes to it to remember the latest error per
 * tunnel for GetTunnelStatus.
 */
using System.Collections.Concurrent;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using SshTunnelManager.Modules.Licensing.Contracts;
using SshTunnelManager.Modules.PasswordManagers.Contracts;
using SshTunnelManager.Modules.SshHosts.Contracts;
using SshTunnelManager.Modules.Tunnels.Application.Abstractions;
using SshTunnelManager.Modules.Tunnels.Application.DTO;
using SshTunnelManager.Modules.Tunnels.Domain.Entities;
using SshTunnelManager.Modules.Tunnels.Domain.Enums;
using SshTunnelManager.Modules.Tunnels.Domain.Repositories;
using SshTunnelManager.Modules.Tunnels.Domain.ValueObjects;

namespace SshTunnelManager.Modules.Tunnels.Application.Interactors;

public class TunnelsInteractor
{
    private readonly ITunnelRepository _tunnelRepository;
    private readonly ITunnelListPreferencesRepository _listPreferencesRepository;
    private readonly ISshTunnelService _sshTunnelService;
    private readonly ISshHostCatalog _sshHostCatalog;
    private readonly ILicenseStatusProvider _licenseStatusProvider;
    /// <summary>
    /// Emits once after each completed save or delete and carries no data.
    /// </summary>
    private readonly Subject<Unit> _tunnelsChanged = new();
    /// <summary>
    /// Lets StartAsync report route-resolution failures on the same stream as the service's own
    /// status events.
    /// </summary>
    private readonly Subject<TunnelStatusChanged> _startFailures = new();
    /// <summary>
    /// Filled and cleared only by TrackLastError; an entry means the last status seen for that
    /// tunnel was Error.
    /// </summary>
    private readonly ConcurrentDictionary<TunnelId, string> _lastErrors = new();

    public TunnelsInteractor(
        ITunnelRepository tunnelRepository,
        ITunnelListPreferencesRepository listPreferencesRepository,
        ISshTunnelService sshTunnelService,
        ISshHostCatalog sshHostCatalog,
        ILicenseStatusProvider licenseStatusProvider)
    {
        this._tunnelRepository = tunnelRepository;
        this._listPreferencesRepository = listPreferencesRepository;
        this._sshTunnelService = sshTunnelService;
        this._sshHostCatalog = sshHostCatalog;
        this._licenseStatusProvider = licenseStatusProvider;

        this.TunnelStatusChanges = this._sshTunnelService.StatusChanges.Merge(this._startFailures);
        // Subscribing here tracks errors even when nothing outside subscribes; the returned
        // subscription is discarded.
        this.TunnelStatusChanges.Subscribe(this.TrackLastError);
    }

    public Task<IReadOnlyList<Tunnel>> GetAllAsync(CancellationToken cancellationToken)
        => this._tunnelRepository.GetAllAsync(cancellationToken);

    public Task<Tunnel?> GetByIdAsync(TunnelId id, CancellationToken cancellationToken)
        => this._tunnelRepository.GetByIdAsync(id, cancellationToken);

    public Task<TunnelListPreferences> GetListPreferencesAsync(CancellationToken cancellationToken)
        => this._listPreferencesRepository.GetAsync(cancellationToken);

    public Task SaveListPreferencesAsync(TunnelListPreferences preferences, CancellationToken cancellationToken)
        => this._listPreferencesRepository.SaveAsync(preferences, cancellationToken);

    public Task<IReadOnlyList<SshHostSummary>> GetSshHostSummariesAsync(CancellationToken cancellationToken)
        => this._sshHostCatalog.GetSummariesAsync(cancellationToken);

    public async Task<IReadOnlyList<Tunnel>> GetFavoritesAsync(CancellationToken cancellationToken = default)
    {
        IReadOnlyList<Tunnel> tunnels = await this.GetAllAsync(cancellationToken);
        // Filters in memory after loading every tunnel.
        return tunnels.Where(tunnel => tunnel.IsFavorite).ToList();
    }

    public async Task<LimitUsage> GetLimitUsageAsync(CancellationToken cancellationToken)
    {
        LicenseLimits limits = await this._licenseStatusProvider.GetLimitsAsync(cancellationToken);
        var tunnels = await this.GetAllAsync(cancellationToken);
        // The count covers all stored tunnels, favorites or not.
        return new LimitUsage(tunnels.Count, limits.MaxTunnels);
    }

    public async Task<string?> GetLimitReachedMessageAsync(CancellationToken cancellationToken)
    {
        LimitUsage usage = await this.GetLimitUsageAsync(cancellationToken);
        // Yields null when no limit applies, either because it is not reached or because Max holds
        // no int. For example, a reached Max of 1 reads "up to 1 tunnel", and a Max of 5 reads "5
        // tunnels".
        if (usage == null || !usage.IsReached || usage.Max is not int max)
        {
            return null;
        }

        return $"The free version allows up to {max} {(max == 1 ? "tunnel" : "tunnels")}. Activate a license to add more.";
    }

    public async Task<Tunnel> SaveAsync(TunnelDraft draft, CancellationToken cancellationToken)
    {
        // Only new drafts, those without an Id, are checked against the limit, so editing an
        // existing tunnel succeeds even at the cap.
        if (draft.Id == null)
        {
            string? limitMessage = await this.GetLimitReachedMessageAsync(cancellationToken);
            if (limitMessage != null)
            {
                throw new LicenseLimitReachedException(limitMessage);
            }
        }

        // A new id is generated here so the returned tunnel already carries it.
        TunnelId id = draft.Id ?? TunnelId.New();
        // The entity is built entirely from the draft rather than loaded and modified.
        var tunnel = new Tunnel
        {
            Id = id,
            Name = draft.Name,
            SshHostId = draft.SshHostId,
            Binding = new Tunnel.PortBinding
            {
                LocalHost = draft.LocalHost,
                LocalPort = draft.LocalPort,
                RemoteHost = draft.RemoteHost,
                RemotePort = draft.RemotePort,
            },
            Type = draft.Type,
            Group = draft.Group,
            IsFavorite = draft.IsFavorite,
            IsAutostart = draft.IsAutostart,
        };

        if (draft.Id == null)
        {
            await this._tunnelRepository.AddAsync(tunnel, cancellationToken);
        }
        else
        {
            await this._tunnelRepository.UpdateAsync(tunnel, cancellationToken);
        }

        // Runs only after the repository call returns, so a thrown exception skips the signal.
        this._tunnelsChanged.OnNext(Unit.Default);
        return tunnel;
    }

    public async Task DeleteAsync(TunnelId id, CancellationToken cancellationToken = default)
    {
        // The connection is stopped before the record is removed; if stopping throws, the record
        // and its running state are left as they were.
        await this._sshTunnelService.StopAsync(id, cancellationToken);
        await this._tunnelRepository.DeleteAsync(id, cancellationToken);
        this._tunnelsChanged.OnNext(Unit.Default);
    }

    public async Task StartAsync(TunnelId id, CancellationToken cancellationToken = default)
    {
        Tunnel? tunnel = await this.GetByIdAsync(id, cancellationToken);
        if (tunnel == null)
        {
            // An unknown id is ignored silently, with no status event.
            return;
        }

        IReadOnlyList<SshHop> route;
        try
        {
            route = await this._sshHostCatalog.ResolveRouteAsync(tunnel.SshHostId, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException
            and not MasterCredentialRequiredException
            and not InvalidMasterCredentialException)
        {
            this._startFailures.OnNext(new TunnelStatusChanged(id, TunnelConnectionStatus.Error, ex.Message));
            return;
        }

        // Exceptions thrown by the service here are not caught and reach the caller.
        await this._sshTunnelService.StartAsync(tunnel, route, cancellationToken);
    }

    public Task StopAsync(TunnelId id, CancellationToken cancellationToken = default)
        => this._sshTunnelService.StopAsync(id, cancellationToken);

    public IObservable<TunnelStatusChanged> TunnelStatusChanges { get; }

    public IObservable<Unit> TunnelsChanged => this._tunnelsChanged;

    public bool IsTunnelRunning(TunnelId id) => this._sshTunnelService.IsRunning(id);

    public TunnelTraffic? GetTunnelTraffic(TunnelId id) => this._sshTunnelService.GetTraffic(id);

    public TunnelStatusChanged GetTunnelStatus(TunnelId id)
    {
        // A recorded error takes precedence over whether the service reports the tunnel as
        // running.
        if (this._lastErrors.TryGetValue(id, out string? error))
        {
            return new TunnelStatusChanged(id, TunnelConnectionStatus.Error, error);
        }

        return new TunnelStatusChanged(id, this.IsTunnelRunning(id) ? TunnelConnectionStatus.Connected : TunnelConnectionStatus.Disconnected, null);
    }

    private void TrackLastError(TunnelStatusChanged change)
    {
        if (change.Status == TunnelConnectionStatus.Error)
        {
            // A missing message is stored as "Unknown error" so an Error status always has text.
            this._lastErrors[change.Id] = change.ErrorMessage ?? "Unknown error";
        }
        else
        {
            // Any non-Error status, such as Connected, clears the stored error for that tunnel.
            this._lastErrors.TryRemove(change.Id, out _);
        }
    }
}
