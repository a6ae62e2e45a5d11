using System.Threading;
using System.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.Binding;
using ReactiveUI.Primitives;
using SshTunnelManager.Modules.ErrorReporting.Application;
using SshTunnelManager.Modules.ErrorReporting.Application.Abstractions;
using SshTunnelManager.Modules.ErrorReporting.Application.DTO;
using SshTunnelManager.Shared.UI;

namespace SshTunnelManager.Modules.ErrorReporting.UI.ViewModels;

/// <summary>
///     View model of the report window: shows the captured report, lets the user add a comment and optionally
///     send the report.
/// </summary>
public sealed class ErrorReportViewModel : ViewModelBase
{
    /// <summary>
    ///     Asks the view to place text (the full report) on the system clipboard.
    /// </summary>
    public Interaction<string, RxVoid> CopyToClipboard { get; } = new();

    public ErrorReportViewModel(ErrorReport report, bool isFromPreviousRun, IErrorReportSender sender)
    {
        _report = report;
        _sender = sender;

        Title = isFromPreviousRun ? "SSH Tunnel Manager closed unexpectedly" : "Something went wrong";
        Lead = isFromPreviousRun
            ? "The application stopped because of an error the last time it ran. Sending the report helps fix it."
            : "SSH Tunnel Manager ran into an unexpected error. You can keep working, but restart the application if something behaves oddly.";
        // A null or blank message gives the exception type alone, avoiding a trailing "Type: ".
        Summary = string.IsNullOrWhiteSpace(report.Message)
            ? report.ExceptionType
            : $"{report.ExceptionType}: {report.Message}";
        Details = ErrorReportFactory.ToText(report);

        // Enabled only while no send is running and none has succeeded. A failed send re-enables
        // it, because IsSent stays false and IsSending is reset. A successful one disables it for
        // good.
        SendCommand = ReactiveCommand.CreateFromTask(
            SendAsync,
            this.WhenAnyValue(
                viewModel => viewModel.IsSending,
                viewModel => viewModel.IsSent,
                (isSending, isSent) => !isSending && !isSent));

        // Interaction.Handle throws if no handler is registered, so the view must register one.
        CopyCommand = ReactiveCommand.CreateFromTask(() => CopyToClipboard.Handle(Details).ToTask());

        CloseCommand = ReactiveCommand.Create(() =>
        {
        });
    }

    /// <summary>
    ///     Title of the report window.
    /// </summary>
    public string Title { get; }

    /// <summary>
    ///     Explanation shown above the report text.
    /// </summary>
    public string Lead { get; }

    /// <summary>
    ///     Short summary (exception type and message) shown at the top of the report.
    /// </summary>
    public string Summary { get; }

    /// <summary>
    ///     The full plain-text report.
    /// </summary>
    public string Details { get; }

    /// <summary>
    ///     Sends the report.
    /// </summary>
    public ReactiveCommand<RxVoid, RxVoid> SendCommand { get; }

    /// <summary>
    ///     Copies the report text to the clipboard.
    /// </summary>
    public ReactiveCommand<RxVoid, RxVoid> CopyCommand { get; }

    /// <summary>
    ///     Closes the report window without (further) sending.
    /// </summary>
    public ReactiveCommand<RxVoid, RxVoid> CloseCommand { get; }

    /// <summary>
    ///     Optional comment typed by the user.
    /// </summary>
    public string UserComment
    {
        get => field;
        set => this.RaiseAndSetIfChanged(ref field, value);
    } = string.Empty;

    /// <summary>
    ///     Optional contact e-mail address typed by the user.
    /// </summary>
    public string ContactEmail
    {
        get => field;
        set => this.RaiseAndSetIfChanged(ref field, value);
    } = string.Empty;

    /// <summary>
    ///     <see langword="true" /> while the report is being sent.
    /// </summary>
    public bool IsSending
    {
        get;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    }

    /// <summary>
    ///     <see langword="true" /> after the report has been sent successfully.
    /// </summary>
    public bool IsSent
    {
        get;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    }

    /// <summary>
    ///     Short status message (e.g. the send result).
    /// </summary>
    public string? StatusMessage
    {
        get;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    }

    /// <summary>
    ///     Determines whether <see cref="StatusMessage" /> describes an error.
    /// </summary>
    public bool IsStatusError
    {
        get;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    }

    private async Task SendAsync()
    {
        var contactEmail = ContactEmail.Trim();

        // This is a loose check. A trimmed, non-empty address must contain '@' and no space. An
        // empty or whitespace-only field is allowed and sent as an empty string.
        if (contactEmail.Length > 0 && (!contactEmail.Contains('@') || contactEmail.Contains(' ')))
        {
            SetStatus("Enter a valid e-mail address or leave the field empty.", isError: true);
            // This returns before IsSending is set, so the command stays usable for another try.
            return;
        }

        IsSending = true;
        SetStatus("Sending…", isError: false);

        try
        {
            // CancellationToken.None means nothing in this view model can cancel a send once it
            // has started.
            var result = await _sender.SendAsync(_report, UserComment, contactEmail, CancellationToken.None);

            if (result.IsSuccess)
            {
                IsSent = true;
                SetStatus("Report sent. Thank you!", isError: false);
            }
            else
            {
                // The sender's own message is preferred. The generic text is used only when the
                // result carries none.
                SetStatus(result.ErrorMessage ?? "Sending the report failed.", isError: true);
            }
        }
        finally
        {
            // The finally block resets the flag even when the sender throws, so the command
            // re-enables. The exception still leaves the command.
            IsSending = false;
        }
    }

    /// <summary>
    /// Always set both values so an earlier error flag never sticks to a new message.
    /// </summary>
    private void SetStatus(string message, bool isError)
    {
        StatusMessage = message;
        IsStatusError = isError;
    }

    private readonly ErrorReport _report;
    private readonly IErrorReportSender _sender;
}
