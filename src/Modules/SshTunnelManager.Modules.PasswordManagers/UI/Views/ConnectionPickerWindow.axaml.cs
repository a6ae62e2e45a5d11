using Avalonia.Controls;
using ReactiveUI.Avalonia;
using ReactiveUI.Primitives;
using SshTunnelManager.Modules.PasswordManagers.UI.ViewModels;

namespace SshTunnelManager.Modules.PasswordManagers.UI.Views;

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

        viewModel.CloseRequested
            .Take(1)
            .Subscribe(result => Close(result));
    }
}
