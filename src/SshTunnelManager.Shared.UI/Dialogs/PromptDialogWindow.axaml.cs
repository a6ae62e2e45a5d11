/*
 * Shows a prompt view model in a window, which closes with the result carried by the view model's
 * first close request.
 */
using Avalonia.Controls;
using ReactiveUI.Avalonia;
using System.Reactive.Linq;

namespace SshTunnelManager.Shared.UI.Dialogs;

public partial class PromptDialogWindow : ReactiveWindow<PromptDialogViewModel>
{
    public PromptDialogWindow()
    {
        InitializeComponent();
    }

    public PromptDialogWindow(PromptDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        // Take(1) ends the subscription after the first request, so later requests are ignored.
        viewModel.CloseRequested.Take(1).Subscribe(result => Close(result));
    }
}
