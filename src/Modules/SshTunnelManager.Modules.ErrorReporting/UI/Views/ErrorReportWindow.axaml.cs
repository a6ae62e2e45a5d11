using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Media;
using ReactiveUI.Avalonia;
using SshTunnelManager.Modules.ErrorReporting.UI.ViewModels;

namespace SshTunnelManager.Modules.ErrorReporting.UI.Views;

// Inside the namespace, so that its operators are preferred over System.Reactive's.
using ReactiveUI.Primitives;

/// <summary>
/// The crash-reporting dialog: show what is about to be sent, optionally add context,
/// then send it.
/// </summary>
public partial class ErrorReportWindow : ReactiveWindow<ErrorReportViewModel>
{
    public ErrorReportWindow()
    {
        InitializeComponent();
    }

    public ErrorReportWindow(ErrorReportViewModel viewModel) : this()
    {
        DataContext = viewModel;

        // Close when the view model decides the report is done or dismissed.
        viewModel.CloseCommand.Subscribe(_ => Close());

        // Write to the clipboard from the view, where the clipboard service is available.
        viewModel.CopyToClipboard.RegisterHandler(async interaction =>
        {
            var clipboard = Clipboard;
            if (clipboard is not null)
            {
                await clipboard.SetTextAsync(interaction.Input);
            }
            interaction.SetOutput(default);
        });
    }
}
