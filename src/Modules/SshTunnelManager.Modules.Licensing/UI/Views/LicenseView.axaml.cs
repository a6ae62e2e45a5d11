using ReactiveUI.Avalonia;
using SshTunnelManager.Modules.Licensing.UI.ViewModels;

namespace SshTunnelManager.Modules.Licensing.UI.Views;

/// <summary>
/// License management tab — manual activation, status, buy link.
/// </summary>
public partial class LicenseView : ReactiveUserControl<LicenseViewModel>
{
    public LicenseView()
    {
        // Builds the controls declared in the paired AXAML before anything uses them.
        InitializeComponent();
    }
}
