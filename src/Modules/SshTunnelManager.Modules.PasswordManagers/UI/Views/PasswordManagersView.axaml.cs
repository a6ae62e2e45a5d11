/*
 * Avalonia reactive user control typed to PasswordManagersViewModel, whose constructor only loads
 * the control's XAML layout.
 */
using Avalonia.Controls;
using ReactiveUI.Avalonia;
using SshTunnelManager.Modules.PasswordManagers.UI.ViewModels;

namespace SshTunnelManager.Modules.PasswordManagers.UI.Views;

public partial class PasswordManagersView : ReactiveUserControl<PasswordManagersViewModel>
{
    public PasswordManagersView()
    {
        InitializeComponent();
    }
}
