/*
 * Backs the settings screen by loading the stored app settings and the autostart state each time
 * the view is activated. It writes the three app-setting flags back once edits pause, and it
 * switches autostart whenever its flag changes. The save and autostart pipelines are built in the
 * constructor but run only while the view is active.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using SshTunnelManager.Modules.Settings.Application.DTO;
using SshTunnelManager.Modules.Settings.Application.Interactors;
using SshTunnelManager.Modules.Settings.Domain.Entity;
using SshTunnelManager.Shared.System.Autostart;
using SshTunnelManager.Shared.UI;
using System.Reactive.Threading.Tasks;
using System.Linq;

namespace SshTunnelManager.Modules.Settings.UI.ViewModels;

// Inside the namespace, so that its operators are preferred over System.Reactive's.
using ReactiveUI.Primitives;

public partial class SettingsViewModel : ViewModelBase, IRoutableViewModel, IActivatableViewModel
{
    private readonly SettingsInteractor _settingsInteractor;
    private readonly IAutostartService _autostartService;
    
    public ViewModelActivator Activator { get; } = new();
    
    public SettingsViewModel(
        IScreen hostScreen,
        SettingsInteractor settingsInteractor,
        IAutostartService autostartService,
        IEnumerable<ISettingsSection> sections)
    {
        HostScreen = hostScreen;
        _settingsInteractor = settingsInteractor;
        _autostartService = autostartService;
        
        // OrderBy is stable, so sections with equal Order keep the order in which they were
        // injected; the list is built once here.
        Sections = [.. sections.OrderBy(section => section.Order)];
        
        // Changed fires on any property change, and Throttle waits until 400 ms pass with no
        // further change. Toggling three checkboxes quickly therefore yields one save, which runs
        // on the UI thread where SaveAsync reads the properties.
        var saveStream = Changed
            .Throttle(TimeSpan.FromMilliseconds(400),  RxSchedulers.TaskpoolScheduler)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .SelectMany(_ => SaveAsync().ToObservable());
        
        // Skip(1) drops the value WhenAnyValue emits on subscription, so subscribing alone does
        // not call the autostart service.
        var toggleAutostart = this.WhenAnyValue(settingsViewModel => settingsViewModel.IsAutostart)
            .Skip(1)
            .SelectMany(
                enabled => (enabled ? _autostartService.EnableAsync() : _autostartService.DisableAsync()).ToObservable());
        
        // These subscriptions are disposed on deactivation, and LoadCommand runs again on every
        // activation.
        this.WhenActivated(disposables =>
        {
            saveStream.Subscribe().DisposeWith(disposables);
            toggleAutostart.Subscribe().DisposeWith(disposables);
            LoadCommand.Execute().Subscribe().DisposeWith(disposables);
        });
        
    }

    public string UrlPathSegment => "settings";
    public IScreen HostScreen { get; }
    
    public IReadOnlyList<ISettingsSection> Sections { get; }
    
    [Reactive] 
    public partial bool IsAutostart { get; set; }
    
    [Reactive]
    public partial bool IsStartMinimized { get; set; }

    [Reactive]
    public partial bool IsMinimizeToTrayOnClose { get; set; }

    [Reactive]
    public partial bool IsAutoCheckForUpdates { get; set; }

    [ReactiveCommand]
    private async Task LoadAsync(CancellationToken cancellationToken)
    {
        var appSettings = await _settingsInteractor.LoadAsync(cancellationToken);
        // The autostart flag comes from the autostart service rather than from the stored app
        // settings.
        var autostartEnabled = await _autostartService.IsEnabledAsync();

        LoadWithoutMarkingTouched(() =>
        {
            IsAutostart = autostartEnabled;
            IsStartMinimized = appSettings.IsStartMinimized;
            IsMinimizeToTrayOnClose = appSettings.IsMinimizeToTrayOnClose;
            IsAutoCheckForUpdates = appSettings.IsAutoCheckForUpdates;
        });
    }
    
    private async Task SaveAsync()
    {
        MarkSaveAttempted();
        
        if (!IsCurrentlyValid)
        {
            return;
        }
        
        // IsAutostart is left out of the draft because it is persisted through the autostart
        // service instead.
        var appSettingsDraft =  new AppSettingsDraft(
            IsMinimizeToTrayOnClose,
            IsStartMinimized,
            IsAutoCheckForUpdates);
        
        await _settingsInteractor.SaveAsync(appSettingsDraft, CancellationToken.None);
    }
}
