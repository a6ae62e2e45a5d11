/*
 * Backs a form that creates a tunnel or edits an existing one. The constructor wires derived
 * properties (remote-field visibility, route preview, SSH host placeholder) and validation rules
 * to property change streams, then builds the Save and Cancel commands. On each activation,
 * LoadTunnelAsync fills the SSH host options and the group list. For a new tunnel it then shows
 * any licence-limit message; for an existing one it copies the stored values into the fields. Save
 * builds a TunnelDraft only when validation passes. It stays on the form if the licence limit
 * blocks the save, and otherwise navigates back.
 */
using System.Collections.ObjectModel;
using ReactiveUI;
using ReactiveUI.Binding;
using SshTunnelManager.Modules.Licensing.Contracts;
using SshTunnelManager.Modules.SshHosts.Contracts;
using SshTunnelManager.Modules.Tunnels.Application.DTO;
using SshTunnelManager.Modules.Tunnels.Application.Interactors;
using SshTunnelManager.Modules.Tunnels.Domain.Enums;
using SshTunnelManager.Modules.Tunnels.Domain.ValueObjects;
using System.Runtime.CompilerServices;
using SshTunnelManager.Shared.UI;
using System.Threading.Tasks;

namespace SshTunnelManager.Modules.Tunnels.UI.ViewModels;

// Inside the namespace, so that its operators are preferred over System.Reactive's.
using ReactiveUI.Primitives;

/// <summary>
/// Hosts the create/edit form for a single tunnel. The SSH host is picked from
/// <see cref="SshHostOptions"/>.
/// </summary>
public class TunnelEditViewModel : ViewModelBase, IRoutableViewModel, IActivatableViewModel
{
    /// <summary>
    /// Null means the form creates a new tunnel; the value is passed unchanged into every
    /// TunnelDraft, so the interactor receives the same id that was loaded.
    /// </summary>
    private readonly TunnelId? _tunnelId;
    private readonly TunnelsInteractor _tunnelsInteractor;
    private readonly ObservableAsPropertyHelper<bool> _showRemoteFields;
    private readonly ObservableAsPropertyHelper<string> _sshHostRouteDisplay;
    private readonly ObservableAsPropertyHelper<string> _sshHostPlaceholder;
    private bool _areSshHostsLoaded;
    private bool _hasSshHosts;
    private string _name = string.Empty;
    private string _group = string.Empty;
    private TunnelSshHostOption? _selectedSshHost;
    private TunnelType _tunnelType;
    /// <summary>
    /// Defaults for a new tunnel: loopback local host, and port 22 on both sides, so both port
    /// rules pass until edited.
    /// </summary>
    private string _localHost = "127.0.0.1";
    private int _localPort = 22;
    private string _remoteHost = string.Empty;
    private int _remotePort = 22;
    private bool _autoStart;
    private bool _isFavorite;
    private string? _saveError;

    public TunnelEditViewModel(IScreen hostScreen, TunnelId? tunnelId, TunnelsInteractor tunnelsInteractor)
    {
        HostScreen = hostScreen;
        _tunnelId = tunnelId;
        _tunnelsInteractor = tunnelsInteractor;
        // Lists every TunnelType value, so new enum members appear in the picker without changes
        // here.
        TunnelTypeOptions = Enum.GetValues<TunnelType>();
        SshHostOptions = [];
        AvailableGroups = [];

        // Only Dynamic hides the remote fields; this stream also feeds the RemoteHost and
        // RemotePort rules below, so hiding the fields also switches off their validation.
        _showRemoteFields = this.WhenAnyValue(tunnelEditViewModel => tunnelEditViewModel.TunnelType)
            .Select(tunnelType => tunnelType != TunnelType.Dynamic)
            .ToProperty(this, nameof(ShowRemoteFields));

        // Live route preview of the selected SSH host.
        _sshHostRouteDisplay = this.WhenAnyValue(tunnelEditViewModel => tunnelEditViewModel.SelectedSshHost)
            .Select(option => option is null ? string.Empty : $"Route: {option.RouteDisplay}")
            .ToProperty(this, nameof(SshHostRouteDisplay));

        // Until loading finishes, the loading text wins regardless of HasSshHosts; after that,
        // e.g. loaded with zero hosts gives "No saved SSH hosts".
        _sshHostPlaceholder = this
            .WhenAnyValue(
                tunnelEditViewModel => tunnelEditViewModel.AreSshHostsLoaded,
                tunnelEditViewModel => tunnelEditViewModel.HasSshHosts,
                (areLoaded, hasHosts) => !areLoaded
                    ? "Loading SSH hosts…"
                    : hasHosts
                        ? "Select an SSH host"
                        : "No saved SSH hosts")
            .ToProperty(this, nameof(SshHostPlaceholder));

        // Whitespace-only names such as "   " fail, as do empty ones.
        ValidationRule(
            nameof(Name),
            this.WhenAnyValue(tunnel => tunnel.Name)
                .Select(name => !string.IsNullOrWhiteSpace(name)),
            "Tunnel name is required.");

        ValidationRule(
            nameof(SelectedSshHost),
            this.WhenAnyValue(tunnel => tunnel.SelectedSshHost)
                .Select(option => option is not null),
            "SSH host is required.");

        ValidationRule(
            nameof(LocalHost),
            this.WhenAnyValue(tunnel => tunnel.LocalHost)
                .Select(host => !string.IsNullOrWhiteSpace(host)),
            "Local host is required.");

        // Inclusive range: 0 and 65536 fail, 1 and 65535 pass.
        ValidationRule(
            nameof(LocalPort),
            this.WhenAnyValue(tunnel => tunnel.LocalPort)
                .Select(port => port is > 0 and <= 65535),
            "Port must be between 1 and 65535.");

        ValidationRule(
            nameof(RemoteHost),
            // Remote fields are only validated while they are visible.
            this.WhenAnyValue(tunnel => tunnel.RemoteHost, tunnel => tunnel.ShowRemoteFields,
                    (host, isVisible) => !isVisible || !string.IsNullOrWhiteSpace(host)),
            "Remote host is required for this tunnel type.");

        // For a Dynamic tunnel an out-of-range RemotePort still passes, because the visibility
        // flag short-circuits the check.
        ValidationRule(
            nameof(RemotePort),
            // Remote fields are only validated while they are visible.
            this.WhenAnyValue(tunnel => tunnel.RemotePort, tunnel => tunnel.ShowRemoteFields,
                    (port, isVisible) => !isVisible || port is > 0 and <= 65535),
            "Port must be between 1 and 65535.");

        SaveCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            // Runs before the validity check, so the attempt is recorded even when the form is
            // invalid and the command returns early.
            MarkSaveAttempted();
            // Clears any earlier message, including the limit message set during load for a new
            // tunnel, so only this attempt's outcome is shown.
            SaveError = null;

            // An invalid form neither saves nor navigates; the user stays on the page.
            if (!IsCurrentlyValid)
            {
                return;
            }

            // A blank Group is stored as null. SelectedSshHost cannot be null here because its
            // validation rule must pass first. RemoteHost becomes null for Dynamic tunnels, while
            // RemotePort is passed either way.
            var draft = new TunnelDraft(
                _tunnelId,
                Name,
                string.IsNullOrWhiteSpace(Group) ? null : Group,
                SelectedSshHost!.Id,
                TunnelType,
                LocalHost,
                LocalPort,
                ShowRemoteFields ? RemoteHost : null,
                RemotePort,
                IsFavorite,
                AutoStart);

            try
            {
                // Only LicenseLimitReachedException is handled below; any other exception
                // propagates out of the command.
                await _tunnelsInteractor.SaveAsync(draft, CancellationToken.None);
            }
            catch (LicenseLimitReachedException limitException)
            {
                // The limit message is shown on the form, and the early return keeps the user
                // there instead of navigating away.
                SaveError = limitException.Message;
                return;
            }

            // Reached only after a successful save.
            await NavigateBackAsync();
        });

        CancelCommand = ReactiveCommand.CreateFromTask(NavigateBackAsync);

        // Created once and re-executed on every activation, so host options and groups are
        // refreshed each time the view is shown; the subscription is disposed when the view
        // deactivates.
        var loadTunnelCommand = ReactiveCommand.CreateFromTask(LoadTunnelAsync);
        this.WhenActivated(disposables =>
        {
            loadTunnelCommand.Execute().Subscribe().DisposeWith(disposables);
        });
    }

    public string UrlPathSegment => "tunnels-edit";

    public IScreen HostScreen { get; }

    public ViewModelActivator Activator { get; } = new();

    /// <summary>
    /// False for existing tunnels, true for new ones.
    /// </summary>
    public bool IsNew => _tunnelId is null;

    public string HeaderText => IsNew
        ? "New tunnel"
        : "Edit tunnel";

    /// <summary>
    /// All tunnel type values.
    /// </summary>
    public IReadOnlyList<TunnelType> TunnelTypeOptions { get; }

    /// <summary>
    /// Saved SSH hosts — populated from <see cref="TunnelsInteractor.GetSshHostSummariesAsync"/>.
    /// </summary>
    public ObservableCollection<TunnelSshHostOption> SshHostOptions { get; }

    public ObservableCollection<string> AvailableGroups { get; }

    public ReactiveCommand<RxVoid, RxVoid> SaveCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> CancelCommand { get; }

    /// <summary>
    /// Shows the remote host/port pair for every tunnel type except dynamic.
    /// </summary>
    public bool ShowRemoteFields => _showRemoteFields.Value;

    /// <summary>
    /// Live preview of the currently-selected option's route.
    /// </summary>
    public string SshHostRouteDisplay => _sshHostRouteDisplay.Value;

    /// <summary>
    /// SSH host placeholder text, gated off <see cref="AreSshHostsLoaded"/> and
    /// <see cref="HasSshHosts"/>.
    /// </summary>
    public string SshHostPlaceholder => _sshHostPlaceholder.Value;

    public bool AreSshHostsLoaded
    {
        get => _areSshHostsLoaded;
        private set => this.RaiseAndSetIfChanged(ref _areSshHostsLoaded, value);
    }

    public bool HasSshHosts
    {
        get => _hasSshHosts;
        private set => this.RaiseAndSetIfChanged(ref _hasSshHosts, value);
    }

    public string Name
    {
        get => _name;
        set => this.RaiseAndSetIfChanged(ref _name, value);
    }

    public string Group
    {
        get => _group;
        set => this.RaiseAndSetIfChanged(ref _group, value);
    }

    public TunnelSshHostOption? SelectedSshHost
    {
        get => _selectedSshHost;
        set => this.RaiseAndSetIfChanged(ref _selectedSshHost, value);
    }

    public TunnelType TunnelType
    {
        get => _tunnelType;
        set => this.RaiseAndSetIfChanged(ref _tunnelType, value);
    }

    public string LocalHost
    {
        get => _localHost;
        set => this.RaiseAndSetIfChanged(ref _localHost, value);
    }

    public int LocalPort
    {
        get => _localPort;
        set => this.RaiseAndSetIfChanged(ref _localPort, value);
    }

    public string RemoteHost
    {
        get => _remoteHost;
        set => this.RaiseAndSetIfChanged(ref _remoteHost, value);
    }

    public int RemotePort
    {
        get => _remotePort;
        set => this.RaiseAndSetIfChanged(ref _remotePort, value);
    }

    public bool AutoStart
    {
        get => _autoStart;
        set => this.RaiseAndSetIfChanged(ref _autoStart, value);
    }

    public bool IsFavorite
    {
        get => _isFavorite;
        set => this.RaiseAndSetIfChanged(ref _isFavorite, value);
    }

    public string? SaveError
    {
        get => _saveError;
        set => this.RaiseAndSetIfChanged(ref _saveError, value);
    }

    private Task NavigateBackAsync()
    {
        // Converts the router's NavigateBack command into a Task so both Save and Cancel can await
        // it.
        return HostScreen.Router.NavigateBack.Execute().ToTask();
    }

    private async Task LoadTunnelAsync()
    {
        var hostSummaries = await _tunnelsInteractor.GetSshHostSummariesAsync(CancellationToken.None);

        // Clearing first keeps repeated activations from duplicating entries.
        SshHostOptions.Clear();
        foreach (var summary in hostSummaries)
        {
            SshHostOptions.Add(TunnelSshHostOption.From(summary));
        }

        // HasSshHosts is set before AreSshHostsLoaded so the placeholder never briefly reads "No
        // saved SSH hosts" while hosts exist.
        HasSshHosts = SshHostOptions.Count > 0;
        AreSshHostsLoaded = true;

        var tunnels = await _tunnelsInteractor.GetAllAsync(CancellationToken.None);
        AvailableGroups.Clear();
        // OfType drops tunnels with no group; duplicates are merged ignoring case, so "Prod" and
        // "prod" yield one entry (the first seen), and the result is sorted ignoring case.
        foreach (var group in tunnels.Select(tunnel => tunnel.Group).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase))
        {
            AvailableGroups.Add(group);
        }

        // A new tunnel has nothing to load; the interactor's limit message, possibly null, is
        // shown before the user fills in the form.
        if (_tunnelId is not { } id)
        {
            SaveError = await _tunnelsInteractor.GetLimitReachedMessageAsync(CancellationToken.None);
            return;
        }

        var tunnel = await _tunnelsInteractor.GetByIdAsync(id, CancellationToken.None);
        // An id with no stored tunnel leaves the defaults in place, while IsNew stays false, so
        // the header still reads "Edit tunnel".
        if (tunnel is null)
        {
            return;
        }

        // All assignments go through the base-class helper LoadWithoutMarkingTouched instead of
        // being set directly.
        LoadWithoutMarkingTouched(() =>
        {
            Name = tunnel.Name;
            Group = tunnel.Group ?? string.Empty;
            // If the saved host is no longer among the options, this yields null and the SSH host
            // rule fails until the user picks one.
            SelectedSshHost = SshHostOptions.FirstOrDefault(option => option.Id == tunnel.SshHostId);
            TunnelType = tunnel.Type;
            LocalHost = tunnel.Binding.LocalHost;
            LocalPort = tunnel.Binding.LocalPort;
            RemoteHost = tunnel.Binding.RemoteHost;
            RemotePort = tunnel.Binding.RemotePort;
            IsFavorite = tunnel.IsFavorite;
            // The tunnel's IsAutostart maps to the form's AutoStart.
            AutoStart = tunnel.IsAutostart;
        });
    }
}
