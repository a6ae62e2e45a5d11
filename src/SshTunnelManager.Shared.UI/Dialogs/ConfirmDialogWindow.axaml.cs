/*
 * Shows a confirmation dialog bound to its view model and closes with the first result the view
 * model sends.
 */
using ReactiveUI.Avalonia;
using System.Reactive.Linq;

namespace SshTunnelManager.Shared.UI.Dialogs;

public partial class ConfirmDialogWindow : ReactiveWindow<ConfirmDialogViewModel>
{
    public ConfirmDialogWindow()
    {
        InitializeComponent();
    }

    public ConfirmDialogWindow(ConfirmDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        // Take(1) keeps later close requests from calling Close a second time.
        viewModel.CloseRequested.Take(1).Subscribe(result => { Close(result); });
    }
}
