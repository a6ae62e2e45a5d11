/*
 * Main window that answers dialog requests from its view model and decides whether closing hides
 * it or ends the app. When a ShellViewModel first becomes the DataContext, it registers handlers
 * for confirm, prompt and URL-open interactions. Confirm and prompt bring this window forward and
 * return the result of a modal child window. Closing is cancelled unless an exit flag is set, and
 * the close setting then either hides the window or sets the flag and closes again.
 */
using System;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using ReactiveUI.Primitives;
using SshTunnelManager.Host.UI.ViewModels;
using SshTunnelManager.Modules.Settings.Contracts;
using SshTunnelManager.Shared.UI.Dialogs;
using ReactiveUI.Avalonia;

namespace SshTunnelManager.Host.UI.Views;

public partial class ShellView : ReactiveWindow<ShellViewModel>
{
    private bool _isExiting;
    /// <summary>
    /// Makes the handlers attach only for the first ShellViewModel DataContext, so later
    /// DataContext changes register nothing more.
    /// </summary>
    private bool _dialogHandlersRegistered;

    public ShellView()
    {
        InitializeComponent();
        // Dialog services come from the DataContext; handlers are registered once it arrives.
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (!_dialogHandlersRegistered && DataContext is ShellViewModel vm)
        {
            _dialogHandlersRegistered = true;
            var dialogs = vm.DialogService;

            dialogs.Confirm.RegisterHandler(async interaction =>
            {
                // A modal dialog needs a shown owner, and this window may be hidden to the tray or
                // minimized.
                EnsureVisible();
                var dialogVm = new ConfirmDialogViewModel(interaction.Input);
                var dialogWindow = new ConfirmDialogWindow(dialogVm);
                var result = await dialogWindow.ShowDialog<bool>(this);
                interaction.SetOutput(result);
            });

            dialogs.Prompt.RegisterHandler(async interaction =>
            {
                EnsureVisible();
                var dialogVm = new PromptDialogViewModel(interaction.Input);
                var dialogWindow = new PromptDialogWindow(dialogVm);
                var result = await dialogWindow.ShowDialog<string?>(this);
                interaction.SetOutput(result);
            });

            dialogs.OpenUrl.RegisterHandler(async interaction =>
            {
                await Launcher.LaunchUriAsync(interaction.Input);
                // Opening a URL yields no value, but the interaction still receives an output.
                interaction.SetOutput(default(RxVoid));
            });
        }
    }

    private void EnsureVisible()
    {
        if (!IsVisible)
            Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>Exit menu / tray: bypass minimize-to-tray behavior when the window closes.</summary>
    public void ExitApplication()
    {
        // Set before Shutdown so the OnClosing that shutdown triggers passes straight through
        // instead of being cancelled.
        _isExiting = true;
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            lifetime.Shutdown();
    }

    protected override async void OnClosing(WindowClosingEventArgs e)
    {
        if (_isExiting)
        {
            base.OnClosing(e);
            return;
        }

        // The setting is read asynchronously, and the event returns at the first await, so the
        // cancel must be set before it.
        e.Cancel = true;
        var behavior = await App.Services.GetRequiredService<IAppBehaviorSettingsProvider>()
            .GetAsync(CancellationToken.None);
        if (behavior.IsMinimizeToTrayOnClose)
        {
            Hide();
            return;
        }

        // The flag sends this second Close through the early-return path above, so it is not
        // cancelled again.
        _isExiting = true;
        Close();
    }
}
