/*
 * View model for the routable "tunnels" page. Each activation runs LoadTunnelsCommand, which
 * applies saved display preferences, loads tunnels, SSH host summaries and limit usage, and then
 * rebuilds Groups. Each row gets delegates back into this class for start, stop, edit and delete,
 * along with a traffic lookup and a main-thread status stream. Changes to Display are saved as
 * list preferences, except while loaded preferences are being applied. Adding is disabled once the
 * limit is reached, and a confirmed delete reloads the whole list.
 */
using System.Collections.ObjectModel;
using ReactiveUI;
using SshTunnelManager.Modules.PasswordManagers.Contracts;
using SshTunnelManager.Modules.Tunnels.Application.Interactors;
using SshTunnelManager.Modules.Tunnels.Domain.Entities;
using SshTunnelManager.Modules.Tunnels.Domain.ValueObjects;
using SshTunnelManager.Shared.UI;
using SshTunnelManager.Modules.Licensing.Contracts;
using SshTunnelManager.Modules.Tunnels.Application.DTO;
using SshTunnelManager.Shared.UI.Dialogs;

namespace SshTunnelManager.Modules.Tunnels.UI.ViewModels;

// Inside the namespace, so that its operators are preferred over System.Reactive's.
using ReactiveUI.Primitives;

public sealed class TunnelsViewModel : ViewModelBase, IRoutableViewModel, IActivatableViewModel
{
    private readonly TunnelsInteractor _tunnelsInteractor;
    private readonly DialogService _dialogService;
    private readonly IPasswordManagerUnlocker _passwordManagerUnlocker;

    public TunnelsViewModel(
        IScreen hostScreen,
        TunnelsInteractor tunnelsInteractor,
        DialogService dialogService,
        IPasswordManagerUnlocker passwordManagerUnlocker)
    {
        HostScreen = hostScreen;
        _tunnelsInteractor = tunnelsInteractor;
        _dialogService = dialogService;
        _passwordManagerUnlocker = passwordManagerUnlocker;

        // Adding is enabled while IsLimitReached is false, so the command re-enables by itself
        // when a reload lowers the usage.
        var canAddTunnel = this.WhenAnyValue(viewModel => viewModel.IsLimitReached, isLimitReached => !isLimitReached);
        
        AddTunnelCommand = ReactiveCommand.CreateFromTask(_ => NavigateToEditTunnelAsync(), canAddTunnel);
        LoadTunnelsCommand = ReactiveCommand.CreateFromTask(LoadTunnelsAsync);

        // Any Display property change saves all preferences. The returned task is discarded, so
        // the handler does not wait for the save.
        Display.PropertyChanged += (_, _) =>
        {
            // Stops the preferences that were just loaded from being written straight back while
            // Display.Apply copies them in.
            if (_isApplyingPreferences) return;
            _ = _tunnelsInteractor.SaveListPreferencesAsync(Display.ToPreferences(), CancellationToken.None);
        };
        
        this.WhenActivated(disposables =>
        {
            // Runs on every activation, so returning to the page reloads the list. The
            // subscription is disposed on deactivation.
            LoadTunnelsCommand.Execute().Subscribe().DisposeWith(disposables);
        });
    }

    public ViewModelActivator Activator { get; } = new();

    public ObservableCollection<TunnelGroupViewModel> Groups { get; } = [];
    public TunnelRowDisplayOptions Display { get; } = new();
    
    public string UrlPathSegment => "tunnels";
    public IScreen HostScreen { get; }
    
    public string? LimitUsageText
    {
        get;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    }
    
    public bool IsLimitReached
    {
        get;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public ReactiveCommand<RxVoid, RxVoid> AddTunnelCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> LoadTunnelsCommand { get; }

    private bool _isApplyingPreferences;

    private async Task LoadTunnelsAsync(CancellationToken cancellationToken)
    {
        var prefs = await _tunnelsInteractor.GetListPreferencesAsync(cancellationToken);
        // Apply is called without await, so the change notifications it raises during the call see
        // the flag as true.
        _isApplyingPreferences = true;
        Display.Apply(prefs);
        _isApplyingPreferences = false;

        var tunnels = await _tunnelsInteractor.GetAllAsync(cancellationToken);
        // Keyed by host id for the per-row lookup below. ToDictionary throws if two summaries
        // share an id.
        var sshHosts = (await _tunnelsInteractor.GetSshHostSummariesAsync(cancellationToken))
            .ToDictionary(sshHost => sshHost.Id);

        // Null, empty or whitespace-only group names fall into "Ungrouped". Groups "prod", "Dev"
        // and "" are ordered "Dev", "prod", "Ungrouped", because the comparison ignores case.
        var groupedTunnels = tunnels
            .GroupBy(t => string.IsNullOrWhiteSpace(t.Group) ? "Ungrouped" : t.Group!)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase);
        
        var limitUsage = await _tunnelsInteractor.GetLimitUsageAsync(cancellationToken);
        // A limit of 1 with 1 used gives "Free version · 1 / 1 tunnel", and a limit of 3 gives
        // "tunnels". The text is null when usage is not limited.
        LimitUsageText = limitUsage.IsLimited ? $"Free version · {limitUsage.Count} / {limitUsage.Max} {(limitUsage.Max == 1 ? "tunnel" : "tunnels")}" : null;
        IsLimitReached = limitUsage.IsReached;

        // Groups is cleared only after every await, so the old list stays visible while the data
        // loads.
        Groups.Clear();
        foreach (var group in groupedTunnels)
        {
            var items = group.OrderBy(tunnel => tunnel.Name, StringComparer.OrdinalIgnoreCase)
                .Select(tunnel => new TunnelListItemViewModel(
                    tunnel,
                    Display,
                    sshHosts.TryGetValue(tunnel.SshHostId, out var sshHost) ? $"{sshHost.Route} ({sshHost.Endpoint})" : "Missing SSH host",
                    _tunnelsInteractor.GetTunnelStatus(tunnel.Id),
                    StartTunnelAsync,
                    StopTunnelAsync,
                    EditTunnelAsync,
                    DeleteTunnelAsync,
                    _tunnelsInteractor.GetTunnelTraffic,
                    _tunnelsInteractor.TunnelStatusChanges.ObserveOn(RxSchedulers.MainThreadScheduler)));

            Groups.Add(new TunnelGroupViewModel
            {
                DisplayName = group.Key,
                Tunnels = new ObservableCollection<TunnelListItemViewModel>(items)
            });
        }
    }

    private Task NavigateToEditTunnelAsync(TunnelId? tunnelId = null)
    {
        // Each call builds a fresh edit view model, and a null id is the add case used by
        // AddTunnelCommand.
        var viewModel = new TunnelEditViewModel(HostScreen, tunnelId, _tunnelsInteractor);

        return HostScreen.Router.Navigate.Execute(viewModel).ToTask();
    }

    private Task StartTunnelAsync(TunnelId id)
    {
        return _passwordManagerUnlocker.TryRunAsync(ct => _tunnelsInteractor.StartAsync(id, ct), new UnlockOptions(ShowLoadingOnFirstAttempt: false));
    }

    private Task StopTunnelAsync(TunnelId id)
    {
        return _tunnelsInteractor.StopAsync(id);
    }

    private Task EditTunnelAsync(TunnelId id)
    {
        return NavigateToEditTunnelAsync(id);
    }
    
    private async Task DeleteTunnelAsync(TunnelId id, string name)
    {
        var confirmed = await _dialogService.Confirm.Handle(
            new ConfirmationRequest(
                Title: "Delete tunnel",
                Message: $"Delete '{name}'? This cannot be undone.",
                IsDestructive: true)).ToTask();
        // If the user declines, nothing is deleted and the list is not reloaded.
        if (!confirmed) return;

        await _tunnelsInteractor.DeleteAsync(id);
        // Reloads with no cancellation. This rebuilds the groups without the deleted row and
        // refreshes the limit state, which can re-enable adding.
        await LoadTunnelsAsync(CancellationToken.None);
    }

}
