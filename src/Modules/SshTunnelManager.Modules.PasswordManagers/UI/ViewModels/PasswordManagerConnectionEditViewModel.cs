/*
 * Drives a form that creates or edits a password-manager connection. The user names it, picks a
 * provider, and fills in a provider-specific editor built by the factory. Changing the provider
 * swaps that editor, and the editor's own validity stream feeds IsEditorValid. On activation the
 * form loads the stored connection, or in create mode a limit message. Saving checks both validity
 * sources, hands the editor's JSON to the interactor, and navigates back only when the save
 * succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.Binding;
using Splat;
using SshTunnelManager.Modules.Licensing.Contracts;
using SshTunnelManager.Modules.PasswordManagers.Application.Interactors;
using SshTunnelManager.Modules.PasswordManagers.Application.Providers;
using SshTunnelManager.Modules.PasswordManagers.Contracts;
using SshTunnelManager.Modules.PasswordManagers.Domain.Entities;
using SshTunnelManager.Modules.PasswordManagers.UI.ConfigEditors;
using SshTunnelManager.Shared.UI;

namespace SshTunnelManager.Modules.PasswordManagers.UI.ViewModels;

// Inside the namespace, so that its operators are preferred over System.Reactive's.
using ReactiveUI.Primitives;

/// <summary>
/// Create/edit VM for a password-manager connection configuration. Pass
/// <paramref name="connectionId"/> = null for create, an id for edit.
/// </summary>
public sealed class PasswordManagerConnectionEditViewModel : ViewModelBase, IRoutableViewModel, IActivatableViewModel
{
    private readonly Guid? _connectionId;
    private readonly PasswordManagerConnectionsInteractor _interactor;
    private readonly ProviderConfigEditorFactory _editorFactory;

    public PasswordManagerConnectionEditViewModel(
        IScreen hostScreen,
        Guid? connectionId,
        PasswordManagerConnectionsInteractor interactor,
        ExternalSecretProviderRegistry providerRegistry,
        ProviderConfigEditorFactory editorFactory)
    {
        HostScreen = hostScreen;
        _connectionId = connectionId;
        _interactor = interactor;
        _editorFactory = editorFactory;

        ProviderOptions = providerRegistry.All.Select(p => p.ProviderName).ToList();
        // With an empty registry this is the default ProviderName value and the options list is
        // empty.
        SelectedProviderName = ProviderOptions.FirstOrDefault();

        ValidationRule(
            nameof(DisplayName),
            this.WhenAnyValue(x => x.DisplayName, name => !string.IsNullOrWhiteSpace(name)),
            "Name is required.");

        // Switch keeps only the newest editor's IsValid stream, so an old editor cannot change the
        // result after a swap; anything that is not an IProviderConfigEditorViewModel, including
        // null, counts as invalid.
        _isEditorValid = this.WhenAnyValue(x => x.CurrentEditor)
            .Select(editor => editor is IProviderConfigEditorViewModel vm
                ? vm.IsValid
                : Observable.Return(false))
            .Switch()
            .ToProperty(this, x => x.IsEditorValid);

        SaveCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            MarkSaveAttempted();
            // Cleared on every attempt so a message from an earlier failure does not outlive a
            // retry.
            SaveError = null;
            // Invalid input ends the attempt without a message here; the pattern match also binds
            // editorVm for building the config.
            if (!IsCurrentlyValid || !IsEditorValid
                || CurrentEditor is not IProviderConfigEditorViewModel editorVm)
            {
                return;
            }

            try
            {
                await _interactor.SaveAsync(
                    _connectionId,
                    SelectedProviderName,
                    DisplayName,
                    editorVm.BuildConfigJson(),
                    CancellationToken.None);
            }
            catch (LicenseLimitReachedException ex)
            {
                SaveError = ex.Message;
                return;
            }

            // Reached only after SaveAsync completes without throwing.
            await NavigateBackAsync();
        });

        CancelCommand = ReactiveCommand.CreateFromTask(NavigateBackAsync);

        ReactiveCommand<RxVoid, RxVoid> loadCommand = ReactiveCommand.CreateFromTask(LoadAsync);
        this.WhenActivated(disposables =>
        {
            // Both subscriptions are disposed on deactivation, so each activation runs the load
            // again and resubscribes.
            loadCommand.Execute().Subscribe().DisposeWith(disposables);
            // Fires at once with the current provider, giving a blank editor, and again on each
            // provider change. This discards any config typed so far.
            this.WhenAnyValue(x => x.SelectedProviderName)
                .Subscribe(name => CurrentEditor = _editorFactory.Create(name, null))
                .DisposeWith(disposables);
        });
    }

    public string UrlPathSegment => "password-manager-connection-edit";

    public IScreen HostScreen { get; }

    public ViewModelActivator Activator { get; } = new();

    public bool IsNew => _connectionId is null;

    public string HeaderText => IsNew ? "New configuration" : "Edit configuration";

    public IReadOnlyList<ProviderName> ProviderOptions { get; }

    public string DisplayName { get => field; set => this.RaiseAndSetIfChanged(ref field, value); } = string.Empty;

    public ProviderName SelectedProviderName { get => field; set => this.RaiseAndSetIfChanged(ref field, value); }

    /// <summary>
    /// The current provider-specific editor VM, surfaced as <c>object</c> for view binding.
    /// </summary>
    public object? CurrentEditor { get => field; private set => this.RaiseAndSetIfChanged(ref field, value); }

    private readonly ObservableAsPropertyHelper<bool> _isEditorValid;
    public bool IsEditorValid => _isEditorValid.Value;

    public string? SaveError { get => field; set => this.RaiseAndSetIfChanged(ref field, value); }

    public ReactiveCommand<RxVoid, RxVoid> SaveCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> CancelCommand { get; }

    /// <summary>
    /// Wraps the router's NavigateBack command as a Task so both commands can await it.
    /// </summary>
    private Task NavigateBackAsync() => HostScreen.Router.NavigateBack.Execute().ToTask();

    private async Task LoadAsync()
    {
        // Create mode has nothing to load, but the interactor may report a license limit up front.
        // That message goes in SaveError before the user types anything.
        if (_connectionId is not Guid id)
        {
            SaveError = await _interactor.GetLimitReachedMessageAsync(CancellationToken.None);
            return;
        }

        PasswordManagerConnection? connection =
            await _interactor.GetByIdAsync(id, CancellationToken.None);
        // An unknown id leaves the form in its create-style defaults.
        if (connection is null)
        {
            return;
        }

        LoadWithoutMarkingTouched(() =>
        {
            DisplayName = connection.DisplayName;
            // Setting the provider first makes the subscription build a blank editor. The next
            // line then replaces it with one holding the stored config. Reversing the order would
            // leave the blank editor in place.
            SelectedProviderName = connection.ProviderName;
            CurrentEditor = _editorFactory.Create(connection.ProviderName, connection.ConfigJson);
        });
    }
}
