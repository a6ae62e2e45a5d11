/*
 * Backs the screen for creating or editing one SSH host profile. Form fields are change-notifying
 * properties, and the visible credential fields are derived from the auth method and any linked
 * external secret. Validation rules are registered against those values. On each activation
 * LoadAsync fills the proxy-jump list from the interactor and, for an existing profile, copies the
 * stored host and its secret into the fields. SaveCommand builds an SshHostDraft, passes it to the
 * interactor and navigates back through the host screen's router on success, while CancelCommand
 * only navigates back.
 */
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using ReactiveUI;
using ReactiveUI.Binding;
using SshTunnelManager.Modules.PasswordManagers.Contracts;
using SshTunnelManager.Modules.SshHosts.Application.Interactors;
using SshTunnelManager.Modules.SshHosts.Application.DTO;
using SshTunnelManager.Modules.SshHosts.Contracts;
using SshTunnelManager.Shared.UI;

namespace SshTunnelManager.Modules.SshHosts.UI.ViewModels;

// Inside the namespace, so that its operators are preferred over System.Reactive's.
using ReactiveUI.Primitives;

/// <summary>
/// Edit screen for an SSH host profile.
/// </summary>
public class SshHostEditViewModel : ViewModelBase, IRoutableViewModel, IActivatableViewModel
{
    /// <summary>
    /// A null id means a new profile is being created; it also drives IsNew, the proxy-jump
    /// candidate query and the branch taken in LoadAsync.
    /// </summary>
    private readonly SshHostId? _sshHostId;
    private readonly SshHostsInteractor _sshHostsInteractor;
    private readonly IExternalSecretPicker _externalSecretPicker;
    private readonly ObservableAsPropertyHelper<bool> _showPrivateKeyFields;
    private readonly ObservableAsPropertyHelper<bool> _showPassphraseField;
    private readonly ObservableAsPropertyHelper<bool> _showPasswordField;
    private readonly ObservableAsPropertyHelper<string?> _linkedSecretSummary;

    private string _name = string.Empty;
    private string _host = string.Empty;
    /// <summary>
    /// A new profile starts with port 22 and private-key authentication until the user changes
    /// them.
    /// </summary>
    private int _port = 22;
    private string _user = string.Empty;
    private SshHostAuthMethod _authMethod = SshHostAuthMethod.PrivateKey;
    private string? _privateKeyPath;
    /// <summary>
    /// Both plain secrets start as empty strings rather than null, so a new form holds blank text
    /// before anything is loaded.
    /// </summary>
    private string? _plainPrivateKeyPassphrase = string.Empty;
    private string? _plainPassword = string.Empty;
    private ExternalSecretRef? _linkedSecretRef;
    private SshHostOption _selectedProxyJump = SshHostOption.Direct;

    public string UrlPathSegment => "ssh-hosts-edit";
    public IScreen HostScreen { get; }
    public ViewModelActivator Activator { get; } = new();

    public bool IsNew => !_sshHostId.HasValue;
    public string HeaderText => IsNew ? "New SSH host" : "Edit SSH host";

    /// <summary>
    /// Every member of the enum is offered, so adding an auth method adds it to the picker without
    /// further changes here.
    /// </summary>
    public IReadOnlyList<SshHostAuthMethod> AuthMethodOptions { get; } = Enum.GetValues<SshHostAuthMethod>();

    /// <summary>
    /// Seeded with Direct so the picker has an entry before LoadAsync replaces the list.
    /// </summary>
    public ObservableCollection<SshHostOption> ProxyJumpOptions { get; } = [SshHostOption.Direct];

    /// <summary>
    /// The view supplies the handler that shows the file dialog; a null or empty answer counts as
    /// no selection.
    /// </summary>
    public Interaction<RxVoid, string?> BrowsePrivateKey { get; } = new();

    public ReactiveCommand<RxVoid, RxVoid> SaveCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> CancelCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> BrowsePrivateKeyCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> LinkSecretCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> ClearLinkedSecretCommand { get; }

    public bool ShowPrivateKeyFields => _showPrivateKeyFields.Value;
    public bool ShowPassphraseField => _showPassphraseField.Value;
    public bool ShowPasswordField => _showPasswordField.Value;
    public string? LinkedSecretSummary => _linkedSecretSummary.Value;

    public string Name
    {
        get => _name;
        set => this.RaiseAndSetIfChanged(ref _name, value);
    }

    public string Host
    {
        get => _host;
        set => this.RaiseAndSetIfChanged(ref _host, value);
    }

    public int Port
    {
        get => _port;
        set => this.RaiseAndSetIfChanged(ref _port, value);
    }

    public string User
    {
        get => _user;
        set => this.RaiseAndSetIfChanged(ref _user, value);
    }

    public SshHostAuthMethod AuthMethod
    {
        get => _authMethod;
        set => this.RaiseAndSetIfChanged(ref _authMethod, value);
    }

    public string? PrivateKeyPath
    {
        get => _privateKeyPath;
        set => this.RaiseAndSetIfChanged(ref _privateKeyPath, value);
    }

    public string? PlainPrivateKeyPassphrase
    {
        get => _plainPrivateKeyPassphrase;
        set => this.RaiseAndSetIfChanged(ref _plainPrivateKeyPassphrase, value);
    }

    public string? PlainPassword
    {
        get => _plainPassword;
        set => this.RaiseAndSetIfChanged(ref _plainPassword, value);
    }

    public ExternalSecretRef? LinkedSecretRef
    {
        get => _linkedSecretRef;
        set => this.RaiseAndSetIfChanged(ref _linkedSecretRef, value);
    }

    public SshHostOption SelectedProxyJump
    {
        get => _selectedProxyJump;
        set => this.RaiseAndSetIfChanged(ref _selectedProxyJump, value);
    }

    private string? _saveError;
    public string? SaveError
    {
        get => _saveError;
        set => this.RaiseAndSetIfChanged(ref _saveError, value);
    }

    public SshHostEditViewModel(
        IScreen hostScreen,
        SshHostId? sshHostId,
        SshHostsInteractor sshHostsInteractor,
        IExternalSecretPicker externalSecretPicker)
    {
        HostScreen = hostScreen;
        _sshHostId = sshHostId;
        _sshHostsInteractor = sshHostsInteractor;
        _externalSecretPicker = externalSecretPicker;

        // The password box shows only for password auth with no linked secret. For example,
        // Password plus a linked secret gives false, because the external secret stands in for the
        // typed password.
        _showPasswordField = this.WhenAnyValue(
            sshHostEditViewModel => sshHostEditViewModel.AuthMethod,
            sshHostEditViewModel => sshHostEditViewModel.LinkedSecretRef)
            .Select(tuple => tuple.Property1 == SshHostAuthMethod.Password && tuple.Property2 is null)
            .ToProperty(this, nameof(ShowPasswordField));

        // Unlike the passphrase and password flags, this one ignores LinkedSecretRef, so the key
        // path stays visible and required even when a secret is linked.
        _showPrivateKeyFields = this.WhenAnyValue(sshHostEditViewModel => sshHostEditViewModel.AuthMethod)
            .Select(authMethod => authMethod == SshHostAuthMethod.PrivateKey)
            .ToProperty(this, nameof(ShowPrivateKeyFields));

        _showPassphraseField = this.WhenAnyValue(
            sshHostEditViewModel => sshHostEditViewModel.AuthMethod,
            sshHostEditViewModel => sshHostEditViewModel.LinkedSecretRef)
            .Select(tuple => tuple.Property1 == SshHostAuthMethod.PrivateKey && tuple.Property2 is null)
            .ToProperty(this, nameof(ShowPassphraseField));

        // With no link the summary is an empty string rather than null.
        _linkedSecretSummary = this.WhenAnyValue(x => x.LinkedSecretRef)
            .Select(link => link?.DisplayLabel ?? string.Empty)
            .ToProperty(this, nameof(LinkedSecretSummary));

        ValidationRule(
            nameof(Name),
            this.WhenAnyValue(sshHost => sshHost.Name, name => !string.IsNullOrWhiteSpace(name)),
            "SSH host name is required.");
        ValidationRule(
            nameof(Host),
            this.WhenAnyValue(sshHost => sshHost.Host, host => !string.IsNullOrWhiteSpace(host)),
            "Host is required.");
        // For example, 0 and 65536 fail and 1 through 65535 pass; the same range bounds the Port
        // passed to the draft.
        ValidationRule(
            nameof(Port),
            this.WhenAnyValue(sshHost => sshHost.Port, port => port is > 0 and <= 65535),
            "Port must be between 1 and 65535.");
        ValidationRule(
            nameof(User),
            this.WhenAnyValue(sshHost => sshHost.User, user => !string.IsNullOrWhiteSpace(user)),
            "User is required.");
        // The key path is required only while the private-key fields are shown, so switching to
        // password auth turns this rule off. The passphrase has no rule and may stay blank.
        ValidationRule(
            nameof(PrivateKeyPath),
            this.WhenAnyValue(
                sshHost => sshHost.PrivateKeyPath,
                sshHost => sshHost.ShowPrivateKeyFields,
                (path, isVisible) => !isVisible || !string.IsNullOrWhiteSpace(path)),
            "Private key file is required.");
        // Because ShowPasswordField is false when a secret is linked, a linked secret lets the
        // password stay empty.
        ValidationRule(
            nameof(PlainPassword),
            this.WhenAnyValue(
                sshHost => sshHost.PlainPassword,
                sshHost => sshHost.ShowPasswordField,
                (password, isVisible) => !isVisible || !string.IsNullOrWhiteSpace(password)),
            "Password is required.");

        SaveCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            MarkSaveAttempted();
            SaveError = null;
            // When a rule fails, the command ends here and the screen stays open.
            if (!IsCurrentlyValid)
            {
                return;
            }

            // Name, host and user are trimmed before saving, while the key path and secrets are
            // passed exactly as entered.
            var draft = new SshHostDraft(
                _sshHostId,
                Name.Trim(),
                Host.Trim(),
                Port,
                User.Trim(),
                AuthMethod,
                PrivateKeyPath,
                PlainPrivateKeyPassphrase,
                PlainPassword,
                LinkedSecretRef,
                SelectedProxyJump?.Id);
            try
            {
                await _sshHostsInteractor.SaveAsync(draft);
            }
            catch (InvalidOperationException exception)
            {
                SaveError = exception.Message;
                return;
            }
            await NavigateBackAsync();
        });

        CancelCommand = ReactiveCommand.CreateFromTask(NavigateBackAsync);

        BrowsePrivateKeyCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            var picked = await BrowsePrivateKey.Handle(default(RxVoid)).ToTask();
            // An empty or cancelled pick keeps the existing path rather than clearing it.
            if (!string.IsNullOrEmpty(picked))
            {
                PrivateKeyPath = picked;
            }
        });

        LinkSecretCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            var linkedSecret = await _externalSecretPicker.PickAsync();
            // A null result from the picker leaves any current link in place; only
            // ClearLinkedSecretCommand removes it.
            if (linkedSecret is not null)
            {
                LinkedSecretRef = linkedSecret;
            }
        });

        ClearLinkedSecretCommand = ReactiveCommand.Create(() => { LinkedSecretRef = null; });

        var loadCommand = ReactiveCommand.CreateFromTask(LoadAsync);
        this.WhenActivated(disposables =>
        {
            // The subscription is tied to this activation, so deactivating disposes it, and each
            // new activation runs LoadAsync again.
            loadCommand.Execute().Subscribe().DisposeWith(disposables);
        });
    }

    /// <summary>
    /// Save and cancel share this, so both leave by popping the router's navigation stack.
    /// </summary>
    private Task NavigateBackAsync() => HostScreen.Router.NavigateBack.Execute().ToTask();

    private async Task LoadAsync()
    {
        // The current id is passed so the interactor can shape the candidate list for this
        // profile; a new profile passes null.
        var candidates = await _sshHostsInteractor.GetProxyJumpCandidatesAsync(_sshHostId);
        // The list is cleared and Direct re-added, so repeated activations do not pile up
        // duplicate entries.
        ProxyJumpOptions.Clear();
        ProxyJumpOptions.Add(SshHostOption.Direct);
        foreach (var candidate in candidates.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase))
        {
            ProxyJumpOptions.Add(new SshHostOption(candidate.Id, $"{candidate.Name} ({candidate.Endpoint})"));
        }

        // Selection is reset to Direct so it always points at an entry of the rebuilt list.
        SelectedProxyJump = SshHostOption.Direct;

        if (_sshHostId is not {} profileId)
        {
            // Creating a new profile — surface the limit message up front when the account is
            // already at its cap, so the user is not surprised on save.
            SaveError = await _sshHostsInteractor.GetLimitReachedMessageAsync();
            return;
        }
        // If the id no longer resolves to a host, the fields keep their defaults.
        var sshHost = await _sshHostsInteractor.GetByIdAsync(profileId);
        if (sshHost is null)
        {
            return;
        }
        var secret = await _sshHostsInteractor.GetSecretAsync(profileId);
        LoadWithoutMarkingTouched(() =>
        {
            Name = sshHost.Name;
            Host = sshHost.Host;
            Port = sshHost.Port;
            User = sshHost.User;
            AuthMethod = sshHost.AuthMethod;
            PrivateKeyPath = sshHost.PrivateKeyPath;
            // This lookup runs after the options are rebuilt; a proxy id that is missing from the
            // candidates falls back to Direct.
            SelectedProxyJump = ProxyJumpOptions.FirstOrDefault(option => option.Id == sshHost.ProxyJumpId)
                                ?? SshHostOption.Direct;
            LinkedSecretRef = sshHost.LinkedSecretRef;
            // With a linked secret the stored secret is not copied into either plain field.
            if (LinkedSecretRef is not null)
            {
                return;
            }

            // The one stored secret goes to the passphrase or the password by auth method. For
            // example, password auth with a null secret gives PlainPassword "", which fails the
            // password rule on save until the user types one.
            if (AuthMethod == SshHostAuthMethod.PrivateKey)
            {
                PlainPrivateKeyPassphrase = secret ?? string.Empty;
            }
            else
            {
                PlainPassword = secret ?? string.Empty;
            }
        });
    }
}
