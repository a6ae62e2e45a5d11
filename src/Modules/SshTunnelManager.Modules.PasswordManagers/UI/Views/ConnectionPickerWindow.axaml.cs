/*
 * Hosts the connection picker view model in a window that closes itself when the view model first
 * asks to, handing the requested result back to whoever opened it.
 */
using Avalonia.Controls;
using ReactiveUI.Avalonia;
using SshTunnelManager.Modules.PasswordManagers.UI.ViewModels;

namespace SshTunnelManager.Modules.PasswordManagers.UI.Views;

// Inside the namespace, so that its operators are preferred over System.Reactive's.
using ReactiveUI.Primitives;

public partial class ConnectionPickerWindow : ReactiveWindow<ConnectionPickerViewModel>
{
    public ConnectionPickerWindow()
    {
        InitializeComponent();
    }

    public ConnectionPickerWindow(ConnectionPickerViewModel viewModel)
        : this()
    {
        DataContext = viewModel;

        // Take(1) closes the window on the first request only and then ends the subscription, so
        // any later requests are ignored.
        viewModel.CloseRequested
            .Take(1)
            .Subscribe(result => Close(result));
    }
}
