using Avalonia.Markup.Xaml;
using ReactiveUI.Avalonia;

namespace SshTunnelManager.Modules.PasswordManagers.UI.Views;

public partial class PasswordManagerConnectionEditView : ReactiveUserControl<global::SshTunnelManager.Modules.PasswordManagers.UI.ViewModels.PasswordManagerConnectionEditViewModel>
{
    public PasswordManagerConnectionEditView()
    {
        this.InitializeComponent();
    }
}
