/*
 * Avalonia user control typed to TunnelsViewModel through ReactiveUI's ReactiveUserControl base.
 */
using ReactiveUI.Avalonia;
using SshTunnelManager.Modules.Tunnels.UI.ViewModels;

namespace SshTunnelManager.Modules.Tunnels.UI.Views;

public partial class TunnelsView : ReactiveUserControl<TunnelsViewModel>
{
    /// <summary>
    /// InitializeComponent loads the paired XAML markup into this control.
    /// </summary>
    public TunnelsView() { InitializeComponent(); }
}
