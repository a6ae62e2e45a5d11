using System.Reactive.Threading.Tasks;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using SshTunnelManager.Modules.ErrorReporting;
using SshTunnelManager.Modules.ErrorReporting.Application;
using SshTunnelManager.Modules.ErrorReporting.Application.Abstractions;
using SshTunnelManager.Modules.ErrorReporting.UI.ViewModels;
using SshTunnelManager.Shared.Persistence;

namespace SshTunnelManager.Tests;

public sealed class ErrorReportingTests
{
    private static ErrorReportViewModel OpenReport(string serverUrl, out ServiceProvider services)
    {
        var configuration = TestHost.Configuration();
        configuration["ErrorReporting:ServerUrl"] = serverUrl;
        services = TestHost.Build(configuration, new ErrorReportingModule());
        var failure = new InvalidOperationException("outer failure", new IOException("disk is gone"));
        return new ErrorReportViewModel(ErrorReportFactory.Create(failure, "UI thread"), false, services.GetRequiredService<IErrorReportSender>());
    }

    [Fact]
    public async Task SendPostsTheReportWithCommentAndEmail()
    {
        using var server = new LocalHttpServer((_, _) => (200, "{}"));
        var viewModel = OpenReport(server.Url + "reports", out var services);
        using var _ = services;
        (viewModel.UserComment, viewModel.ContactEmail) = ("clicked Start", "me@example.com");

        await viewModel.SendCommand.Execute().ToTask();

        Assert.Equal(("Report sent. Thank you!", true), (viewModel.StatusMessage, viewModel.IsSent));
        var (path, body) = Assert.Single(server.Requests);
        var posted = JsonDocument.Parse(body).RootElement;
        Assert.Equal("/reports", path);
        Assert.Equal(("clicked Start", "me@example.com"), (posted.GetProperty("comment").GetString(), posted.GetProperty("email").GetString()));
        var text = posted.GetProperty("report").GetString()!;
        Assert.Equal(viewModel.Details, text);
        Assert.Contains("Source: UI thread", text);
        Assert.Contains("System.InvalidOperationException: outer failure", text);
        Assert.Contains("System.IO.IOException: disk is gone", text);
    }

    [Fact]
    public async Task EmailWithoutAtIsRefusedBeforeSendingAndARefusalIsShown()
    {
        using var server = new LocalHttpServer((_, _) => (400, """{"error":"malformed report"}"""));
        var viewModel = OpenReport(server.Url, out var services);
        using var _ = services;

        viewModel.ContactEmail = "me.example.com";
        await viewModel.SendCommand.Execute().ToTask();
        Assert.Equal("Enter a valid e-mail address or leave the field empty.", viewModel.StatusMessage);
        Assert.Empty(server.Requests);

        viewModel.ContactEmail = "";
        await viewModel.SendCommand.Execute().ToTask();
        Assert.Equal(("The report server refused the report: malformed report.", true, false),
            (viewModel.StatusMessage, viewModel.IsStatusError, viewModel.IsSent));
    }

    [Fact]
    public void RecordedCrashIsHandedBackOnceAtTheNextStart()
    {
        var services = TestHost.Build(new Dictionary<string, string?> { ["ErrorReporting:ServerUrl"] = "http://127.0.0.1:9/" }, new ErrorReportingModule());
        FatalErrorRecorder.Record(new InvalidOperationException("crashed at start"), "Startup");

        var store = services.GetRequiredService<ICrashReportStore>();
        var pending = store.TakePending();
        Assert.Equal(("System.InvalidOperationException", "crashed at start", "Startup"), (pending!.ExceptionType, pending.Message, pending.Source));
        Assert.Null(store.TakePending());
        Assert.Contains("crashed at start", File.ReadAllText(Path.Combine(AppPaths.LogsDirectory, "errors.log")));
    }
}
