/*
 * Avalonia view code-behind typed to the connection edit view model; the constructor loads its
 * XAML markup.
 */
using Avalonia.Markup.Xaml;
using ReactiveUI.Avalonia;
using SshTunnelManager.Modules.PasswordManagers.UI.ViewModels;

namespace SshTunnelManager.Modules.PasswordManagers.UI.Views;

public partial class PasswordManagerConnectionEditView : ReactiveUserControl<PasswordManagerConnectionEditViewModel>
{
    public PasswordManagerConnectionEditView()
    {
        // Must run first, so the markup's controls exist before any binding touches them.
        this.InitializeComponent();
    }
}
