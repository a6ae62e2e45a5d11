/*
 * Avalonia user control whose ViewModel property is typed as SettingsViewModel through
 * ReactiveUserControl.
 */
using ReactiveUI.Avalonia;
using SshTunnelManager.Modules.Settings.UI.ViewModels;

namespace SshTunnelManager.Modules.Settings.UI.Views;

public partial class SettingsView : ReactiveUserControl<SettingsViewModel>
{
    /// <summary>
    /// Loads the paired AXAML markup to build this control's content.
    /// </summary>
    public SettingsView() => InitializeComponent();
}
