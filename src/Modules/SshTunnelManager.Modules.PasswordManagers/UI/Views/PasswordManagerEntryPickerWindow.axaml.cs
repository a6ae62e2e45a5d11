using System.Linq;
using System.Reactive;
using Avalonia.Controls;
using ReactiveUI;
using ReactiveUI.Avalonia;
using SshTunnelManager.Modules.PasswordManagers.UI.ViewModels;

namespace SshTunnelManager.Modules.PasswordManagers.UI.Views;

// Inside the namespace, so that its operators are preferred over System.Reactive's.
using ReactiveUI.Primitives;

/// <summary>
/// Modal window that lets the user pick an entry from the configured password
/// manager. The window closes with the entry emitted by
/// <see cref="PasswordManagerEntryPickerViewModel.CloseRequested"/> as its dialog result.
/// </summary>
public partial class PasswordManagerEntryPickerWindow : Window
{
    public PasswordManagerEntryPickerWindow()
    {
        InitializeComponent();
    }

    public PasswordManagerEntryPickerWindow(PasswordManagerEntryPickerViewModel viewModel)
        : this()
    {
        DataContext = viewModel;

        viewModel.CloseRequested
            .Take(1)
            .Subscribe(result => Close(result));
    }
}
