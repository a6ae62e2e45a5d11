using Avalonia.Controls;
using ReactiveUI.Avalonia;

namespace SshTunnelManager.Modules.PasswordManagers.UI.Views;

public partial class PasswordManagersView : ReactiveUserControl<ViewModels.PasswordManagersViewModel>
{
    public PasswordManagersView()
    {
        InitializeComponent();
    }
}
