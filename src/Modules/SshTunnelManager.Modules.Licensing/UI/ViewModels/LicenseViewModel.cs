/*
 * Shows license status in a settings section and lets the user activate, refresh, deactivate or
 * buy a license. Load, activate, refresh and deactivate all end in Apply, directly or through
 * ApplyResult, which copies the returned details into the bindable properties. When the view
 * activates, the view model loads details once and reloads whenever the interactor reports a
 * status change. Both subscriptions are disposed when the view deactivates. Activate, refresh and
 * deactivate run inside the dialog service's loading wrapper, and deactivation asks for
 * confirmation first.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using SshTunnelManager.Modules.Licensing.Application.Interactors;
using SshTunnelManager.Modules.Licensing.Contracts;
using SshTunnelManager.Shared.UI;
using SshTunnelManager.Shared.UI.Dialogs;

namespace SshTunnelManager.Modules.Licensing.UI.ViewModels;

// Inside the namespace, so that its operators are preferred over System.Reactive's.
using ReactiveUI.Primitives;

public sealed partial class LicenseViewModel : ViewModelBase, ISettingsSection, IActivatableViewModel
{
    private readonly LicenseInteractor _licenseInteractor;
    private readonly DialogService _dialogService;

    /// <summary>
    /// Drives the WhenActivated block in the constructor, so loading and status listening happen
    /// only while the view is active.
    /// </summary>
    public ViewModelActivator Activator { get; } = new();
    public string Header => "License";
    public IObservable<bool> CanActivate { get; }

    [Reactive]
    private string _licenseKeyInput = string.Empty;

    [Reactive(SetModifier = AccessModifier.Private)]
    private LicenseState _state;

    [Reactive(SetModifier = AccessModifier.Private)]
    private bool _isLicensed;

    [Reactive(SetModifier = AccessModifier.Private)]
    private bool _hasLicense;

    [Reactive(SetModifier = AccessModifier.Private)]
    private string _statusText = string.Empty;

    [Reactive(SetModifier = AccessModifier.Private)]
    private string? _maskedKey;

    [Reactive(SetModifier = AccessModifier.Private)]
    private string? _plan;

    [Reactive(SetModifier = AccessModifier.Private)]
    private string? _customerEmail;

    [Reactive(SetModifier = AccessModifier.Private)]
    private string? _subscriptionEndsAtText;

    [Reactive(SetModifier = AccessModifier.Private)]
    private string? _lastValidatedAtText;

    [Reactive(SetModifier = AccessModifier.Private)]
    private string? _statusMessage;

    [Reactive(SetModifier = AccessModifier.Private)]
    private string? _errorMessage;

    public LicenseViewModel(LicenseInteractor licenseInteractor, DialogService dialogService)
    {
        _licenseInteractor = licenseInteractor;
        _dialogService = dialogService;

        // Gates ActivateCommand, so blank or whitespace-only input such as "  " keeps activation
        // disabled.
        CanActivate = this.WhenAnyValue(x => x.LicenseKeyInput, key => !string.IsNullOrWhiteSpace(key));

        this.WhenActivated(disposables =>
        {
            LoadCommand.Execute().Subscribe().DisposeWith(disposables);

            // Moves to the main-thread scheduler before reloading, so the property updates made by
            // LoadCommand run on that scheduler.
            _licenseInteractor.StatusChanged.ObserveOn(RxSchedulers.MainThreadScheduler)
                .Subscribe(_ => LoadCommand.Execute().Subscribe())
                .DisposeWith(disposables);
        });
    }

    [ReactiveCommand]
    private async Task LoadAsync(CancellationToken cancellationToken)
    {
        Apply(await _licenseInteractor.GetDetailsAsync(cancellationToken));
    }

    [ReactiveCommand(CanExecute = nameof(CanActivate))]
    private async Task ActivateAsync()
    {
        // The result is applied whether or not the call succeeded, so a failure still updates the
        // details and shows its error message.
        var result = await _dialogService.RunWithLoadingAsync(
            "Activating license…",
            () => _licenseInteractor.ActivateAsync(LicenseKeyInput, CancellationToken.None));

        ApplyResult(result);

        // The key is cleared only on success, which leaves a rejected key in the box for
        // correction.
        if (result.Succeeded)
        {
            LicenseKeyInput = string.Empty;
        }
    }

    [ReactiveCommand]
    private async Task RefreshAsync()
    {
        ApplyResult(await _dialogService.RunWithLoadingAsync(
            "Checking license…",
            () => _licenseInteractor.RefreshAsync(CancellationToken.None)));
    }

    [ReactiveCommand]
    private async Task DeactivateAsync()
    {
        // Handle asks the view layer for an answer, and ToTask awaits that answer before anything
        // is deactivated.
        var confirmed = await _dialogService.Confirm.Handle(new ConfirmationRequest(
            "Deactivate license",
            "Deactivate the license on this computer? You can then activate it on another computer.",
            true)).ToTask();

        if (!confirmed)
            return;

        ApplyResult(await _dialogService.RunWithLoadingAsync(
            "Deactivating license…",
            () => _licenseInteractor.DeactivateAsync(CancellationToken.None)));
    }

    [ReactiveCommand]
    private Task BuyAsync()
    {
        return _dialogService.OpenUrl.Handle(_licenseInteractor.PurchaseUrl).ToTask();
    }

    private void ApplyResult(Application.DTO.LicenseOperationResult result)
    {
        Apply(result.Details);
        // The error message is replaced on every result, so a later result with a null message
        // clears an earlier error.
        ErrorMessage = result.ErrorMessage;
    }

    private void Apply(Application.DTO.LicenseDetails details)
    {
        State = details.State;
        // IsLicensed is true only for Active, while HasLicense only checks for a masked key; an
        // Expired license with a key gives false and true.
        IsLicensed = details.State == LicenseState.Active;
        HasLicense = details.MaskedKey is not null;
        // Any state not listed here, including an unknown value, is shown as "Free version".
        StatusText = details.State switch
        {
            LicenseState.Active => "Active",
            LicenseState.Expired => "Expired",
            LicenseState.ValidationRequired => "Needs online check",
            LicenseState.Inactive => "Inactive",
            _ => "Free version"
        };
        MaskedKey = details.MaskedKey;
        Plan = details.Plan;
        CustomerEmail = details.CustomerEmail;
        SubscriptionEndsAtText = FormatDate(details.SubscriptionEndsAt);
        LastValidatedAtText = FormatDate(details.LastValidatedAt);
        StatusMessage = details.Message;
    }

    /// <summary>
    /// Null stays null; otherwise the value is converted to local time and formatted with the
    /// culture's short date and time pattern "g".
    /// </summary>
    private static string? FormatDate(DateTimeOffset? value)
        => value?.ToLocalTime().ToString("g");
}
