/*
 * Lists saved SSH hosts on the "ssh-hosts" route. Each activation runs the load command, which
 * fetches the hosts and the limit usage from the interactor, sets the limit text and the flag that
 * gates adding, and rebuilds the rows sorted by name. Rows call back here to edit, which navigates
 * to an edit view model for that Id, or to delete, which checks usages, asks for confirmation,
 * deletes and reloads. Adding opens the same edit view model with no Id.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ReactiveUI;
using SshTunnelManager.Modules.PasswordManagers.Contracts;
using SshTunnelManager.Modules.SshHosts.Application.Interactors;
using SshTunnelManager.Modules.SshHosts.Contracts;
using SshTunnelManager.Shared.UI;
using SshTunnelManager.Shared.UI.Dialogs;

namespace SshTunnelManager.Modules.SshHosts.UI.ViewModels;

// Inside the namespace, so that its operators are preferred over System.Reactive's.
using ReactiveUI.Primitives;

public sealed class SshHostsViewModel: ViewModelBase, IRoutableViewModel, IActivatableViewModel
{
    private readonly SshHostsInteractor _sshHostsInteractor;
    private readonly DialogService _dialogService;
    private readonly IExternalSecretPicker _externalSecretPicker;
    
    public SshHostsViewModel(IScreen hostScreen, SshHostsInteractor sshHostsInteractor, DialogService dialogService, IExternalSecretPicker externalSecretPicker)
    {
        HostScreen = hostScreen;
        _sshHostsInteractor = sshHostsInteractor;
        _dialogService = dialogService;
        _externalSecretPicker = externalSecretPicker;
        
        // IsLimitReached starts false, so adding is enabled until the first load says otherwise.
        var canAddSshHost = this.WhenAnyValue(viewModel => viewModel.IsLimitReached,
            isLimitReached => !isLimitReached);
        
        AddSshHostCommand = ReactiveCommand.CreateFromTask(_ => NavigateToEditAsync(), canAddSshHost);
        LoadSshHostsCommand = ReactiveCommand.CreateFromTask(LoadSshHostsAsync);
        
        this.WhenActivated(disposables =>
        {
            // Loads again on every activation, for example when returning from the edit screen.
            // The subscription is disposed on deactivation.
            LoadSshHostsCommand.Execute().Subscribe().DisposeWith(disposables);
        });
    }
    
    public string UrlPathSegment => "ssh-hosts";
    public IScreen HostScreen { get; }
    
    public ViewModelActivator Activator { get; } = new();

    private string? _limitUsageText;
    public string? LimitUsageText
    {
        get => _limitUsageText;
        private set => this.RaiseAndSetIfChanged(ref _limitUsageText, value);
    }
    private bool _isLimitReached;
    public bool IsLimitReached
    {
        get => _isLimitReached;
        private set => this.RaiseAndSetIfChanged(ref _isLimitReached, value);
    }
    
    public ReactiveCommand<RxVoid, RxVoid> AddSshHostCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> LoadSshHostsCommand { get; }
    
    public ObservableCollection<SshHostListItemViewModel> SshHosts { get; } = new();

    private async Task LoadSshHostsAsync(CancellationToken cancellationToken)
    {
        var sshHosts = await _sshHostsInteractor.GetAllAsync(cancellationToken);
        // ToDictionary throws on repeated Ids. The map lets DescribeRoute resolve jump hosts by
        // Id.
        var byId = sshHosts.ToDictionary(sshHost => sshHost.Id);
        
        var limitUsage = await _sshHostsInteractor.GetLimitUsageAsync(cancellationToken);
        
        // Example: Count 3 and Max 5 give "Free version · 3 / 5 SSH hosts". Max 1 uses the
        // singular "SSH host". With no limit the text is null.
        LimitUsageText = limitUsage.IsLimited
            ? $"Free version · {limitUsage.Count} / {limitUsage.Max} {(limitUsage.Max == 1 ? "SSH host" : "SSH hosts")}"
            : null;
        IsLimitReached = limitUsage.IsReached;
        
        // Clears and re-adds every row, so the list matches the store. OrdinalIgnoreCase places
        // "alpha" before "Beta".
        SshHosts.Clear();
        foreach (var sshHost in sshHosts.OrderBy(h => h.Name, StringComparer.OrdinalIgnoreCase))  {
            // A host without ProxyJumpId shows "Direct". Otherwise the row shows "via " followed
            // by the interactor's route text.
            var routeDisplay = sshHost.ProxyJumpId is null
                ? "Direct"
                : $"via {SshHostsInteractor.DescribeRoute(sshHost, byId)}";
            SshHosts.Add(new SshHostListItemViewModel(
                id: sshHost.Id,
                name: sshHost.Name,
                endpointDisplay: sshHost.Endpoint,
                routeDisplay: routeDisplay,
                authDisplay: sshHost.AuthMethod.ToString(),
                onEdit: EditSshHostAsync,
                onDelete: DeleteSshHostAsync));
        }
    }
    
    private Task NavigateToEditAsync(SshHostId? sshHostId = null)
    {
        var nextViewModel = new SshHostEditViewModel(
            hostScreen: HostScreen, sshHostId: sshHostId, _sshHostsInteractor, _externalSecretPicker);
        // Completes when the router's navigate command finishes.
        return HostScreen.Router.Navigate.Execute(nextViewModel).ToTask();
    }
    
    private Task EditSshHostAsync(SshHostId id) => NavigateToEditAsync(id);
    
    private async Task DeleteSshHostAsync(SshHostId id, string name)
    {
        // Row commands carry no token, so these calls use CancellationToken.None.
        var usages = await _sshHostsInteractor.GetUsagesAsync(id, CancellationToken.None);
        // A host still in use is not deleted. The dialog only informs, and its answer is ignored.
        if (usages.Count > 0) {
            await _dialogService.Confirm.Handle(new ConfirmationRequest(
                Title: "Cannot delete SSH host",
                Message: $"'{name}' is used by: {string.Join(", ", usages)}. Change them first.",
                IsDestructive: false)).ToTask();
            return;
        }
        var confirmed = await _dialogService.Confirm.Handle(new ConfirmationRequest(
            Title: "Delete SSH host",
            Message: $"Delete '{name}'? This cannot be undone.",
            IsDestructive: true)).ToTask();
        if (!confirmed) return;
        
        await _sshHostsInteractor.DeleteAsync(id, CancellationToken.None);
        // Reloads rather than removing one row, so the limit text, IsLimitReached and every other
        // row's route are recomputed.
        await LoadSshHostsAsync(CancellationToken.None);
    }
}
