/*
 * Pairs an Avalonia view with the Bitwarden config editor view model, with one ReactiveUI analyzer
 * warning suppressed.
 */
#pragma warning disable RXUI0004
using ReactiveUI.Avalonia;
using SshTunnelManager.Modules.PasswordManagers.UI.ViewModels;

namespace SshTunnelManager.Modules.PasswordManagers.UI.Views;

public partial class BitwardenConfigEditorView : ReactiveUserControl<BitwardenConfigEditorViewModel>
{
    public BitwardenConfigEditorView()
    {
        // Loads the paired AXAML markup, so its controls exist only after this call.
        InitializeComponent();
    }
}
#pragma warning restore RXUI0004
