using ReactiveUI.Avalonia;
using ReactiveUI.Primitives;

namespace SshTunnelManager.Shared.UI.Dialogs;

public partial class ConfirmDialogWindow : ReactiveWindow<ConfirmDialogViewModel>
{
    private ConfirmDialogWindow()
    {
        InitializeComponent();
    }

    public ConfirmDialogWindow(ConfirmDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.CloseRequested.Take(1).Subscribe(result => { Close(result); });
    }
}
