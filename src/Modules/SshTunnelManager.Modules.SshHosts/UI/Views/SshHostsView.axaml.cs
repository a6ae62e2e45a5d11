/*
 * Code-behind of the SSH hosts view, bound to SshHostsViewModel; it only loads its XAML.
 */
using ReactiveUI.Avalonia;
using SshTunnelManager.Modules.SshHosts.UI.ViewModels;

namespace SshTunnelManager.Modules.SshHosts.UI.Views;

public partial class SshHostsView : ReactiveUserControl<SshHostsViewModel>
{
    public SshHostsView()
    {
        InitializeComponent();
    }
}
