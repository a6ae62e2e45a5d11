/*
 * Code-behind for a loading window; the second constructor sets the given view model as
 * DataContext after the markup is initialized.
 */
using Avalonia.Controls;
using SshTunnelManager.Shared.UI.ViewModels;

namespace SshTunnelManager.Shared.UI.Views;

public partial class LoadingWindow : ReactiveUI.Avalonia.ReactiveWindow<LoadingViewModel>
{
	public LoadingWindow()
	{
		InitializeComponent();
	}

	public LoadingWindow(LoadingViewModel viewModel) : this()
	{
		DataContext = viewModel;
	}
}
