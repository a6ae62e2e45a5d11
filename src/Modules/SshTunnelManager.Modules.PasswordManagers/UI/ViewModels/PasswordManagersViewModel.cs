/*
 * Backs a routed screen that lists saved password-manager connections and offers add, edit and
 * delete actions. Every activation runs LoadConnectionsCommand, which fetches the connections and
 * the usage limit, then rebuilds Connections and the limit properties. Add and each item's edit
 * callback navigate the host router to a fresh PasswordManagerConnectionEditViewModel. Delete asks
 * for confirmation through the dialog service, removes the entry, then reloads. IsLimitReached,
 * set by each load, decides whether add is enabled.
 */
namespace SshTunnelManager.Modules.PasswordManagers.UI.ViewModels;

using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Linq;
using ReactiveUI;
using ReactiveUI.Binding.Generated;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Disposables;
using SshTunnelManager.Modules.Licensing.Contracts;
using SshTunnelManager.Modules.PasswordManagers.Application.Interactors;
using SshTunnelManager.Modules.PasswordManagers.Application.Providers;
using SshTunnelManager.Modules.PasswordManagers.UI.ConfigEditors;
using SshTunnelManager.Shared.UI;
using SshTunnelManager.Shared.UI.Dialogs;

/// <summary>
/// List view-model for the password-manager connections: shows every saved configuration and
/// provides add/edit/delete actions, refreshing the list on activation.
/// </summary>
public sealed class PasswordManagersViewModel : ViewModelBase, IRoutableViewModel, IActivatableViewModel
{
    private readonly PasswordManagerConnectionsInteractor _interactor;
    private readonly DialogService _dialogService;
    private readonly ExternalSecretProviderRegistry _providerRegistry;
    private readonly ProviderConfigEditorFactory _editorFactory;
    private string? limitUsageText;
    private bool isLimitReached;

    public PasswordManagersViewModel(IScreen hostScreen, PasswordManagerConnectionsInteractor interactor, DialogService dialogService, ExternalSecretProviderRegistry providerRegistry, ProviderConfigEditorFactory editorFactory)
    {
        HostScreen = hostScreen;
        _interactor = interactor;
        _dialogService = dialogService;
        _providerRegistry = providerRegistry;
        _editorFactory = editorFactory;

        // Add is enabled while IsLimitReached is false. That includes the time before the first
        // load finishes, since the field starts false.
        var canAdd = this.WhenAnyValue(viewModel => viewModel.IsLimitReached, isLimitReached => !isLimitReached);
        // Add passes a null id to the editor.
        AddConnectionCommand = ReactiveCommand.CreateFromTask(_ => this.NavigateToEditAsync(default), canAdd);
        LoadConnectionsCommand = ReactiveCommand.CreateFromTask(this.LoadConnectionsAsync);

        // Each activation refetches the list. The subscription is disposed on deactivation.
        this.WhenActivated(disposables => this.LoadConnectionsCommand.Execute().Subscribe().DisposeWith(disposables));
    }

    public string UrlPathSegment => "password-managers";

    public IScreen HostScreen { get; }

    public ViewModelActivator Activator { get; } = new();

    public ObservableCollection<PasswordManagerConnectionListItemViewModel> Connections { get; } = new();

    public string? LimitUsageText
    {
        get => this.limitUsageText;
        private set => this.RaiseAndSetIfChanged(ref this.limitUsageText, value);
    }

    public bool IsLimitReached
    {
        get => this.isLimitReached;
        private set => this.RaiseAndSetIfChanged(ref this.isLimitReached, value);
    }

    public ReactiveCommand<RxVoid, RxVoid> AddConnectionCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> LoadConnectionsCommand { get; }

    private async Task LoadConnectionsAsync()
    {
        // Both fetches complete before any state changes, so a throwing fetch leaves the current
        // list and limit untouched.
        var connections = await this._interactor.GetAllAsync(CancellationToken.None);
        var usage = await this._interactor.GetLimitUsageAsync(CancellationToken.None);
        // The text is set only for a limited usage. With Count 1 and Max 1 it reads "Free version
        // · 1 / 1 configuration", and with Max 3 it uses the plural. An unlimited usage sets the
        // text to null.
        this.LimitUsageText = usage.IsLimited ? $"Free version · {usage.Count} / {usage.Max} {(usage.Max == 1 ? "configuration" : "configurations")}" : null;
        this.IsLimitReached = usage.IsReached;
        this.Connections.Clear();

        // The sort ignores case, so "alpha" comes before "Beta".
        foreach (var connection in connections.OrderBy(c => c.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            // Each item holds callbacks into this view-model, so its edit and delete actions reuse
            // the navigation and confirmation logic here.
            this.Connections.Add(new PasswordManagerConnectionListItemViewModel(
                connection.Id,
                connection.DisplayName,
                connection.ProviderName,
                this.EditConnectionAsync,
                this.DeleteConnectionAsync));
        }
    }

    private Task NavigateToEditAsync(Guid? connectionId)
    {
        // A new editor is built for every navigation. Navigate completes once the router has
        // pushed it.
        var editor = new PasswordManagerConnectionEditViewModel(this.HostScreen, connectionId, this._interactor, this._providerRegistry, this._editorFactory);
        return this.HostScreen.Router.Navigate.Execute(editor).ToTask();
    }

    private Task EditConnectionAsync(Guid id) => this.NavigateToEditAsync(id);

    private async Task DeleteConnectionAsync(Guid id, string displayName)
    {
        var confirmed = await this._dialogService.Confirm.Handle(new ConfirmationRequest(
            "Delete configuration",
            $"Delete '{displayName}'? Tunnels linked to it will need a new secret.",
            true))
            .ToTask();

        // Declining the prompt changes nothing.
        if (!confirmed)
        {
            return;
        }

        await this._interactor.DeleteAsync(id, CancellationToken.None);
        // Reloading refreshes both the list and the limit state, so a deletion below the limit
        // re-enables add.
        await this.LoadConnectionsAsync();
    }
}
