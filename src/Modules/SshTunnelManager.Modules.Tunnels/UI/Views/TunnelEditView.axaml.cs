/*
 * Code-behind of the tunnel edit form, bound to TunnelEditViewModel; it only loads its XAML.
 */
using ReactiveUI.Avalonia;
using SshTunnelManager.Modules.Tunnels.UI.ViewModels;

namespace SshTunnelManager.Modules.Tunnels.UI.Views;

public partial class TunnelEditView : ReactiveUserControl<TunnelEditViewModel>
{
    public TunnelEditView()
    {
        InitializeComponent();
    }
}
