/*
 * Sends an error report to the report server as one JSON post and turns the reply into a send
 * result. A 2xx reply counts as success. Any other status becomes a failure that carries the
 * server's error text, or the status code when the body does not parse. Network errors and
 * timeouts become failures, while a cancellation by the caller propagates.
 */
using System.Net.Http.Json;
using System.Text.Json;
using SshTunnelManager.Modules.ErrorReporting.Application;
using SshTunnelManager.Modules.ErrorReporting.Application.Abstractions;
using SshTunnelManager.Modules.ErrorReporting.Application.DTO;

namespace SshTunnelManager.Modules.ErrorReporting.Infrastructure.Server;

/// <summary>
/// Posts { "report", "comment", "email", "exceptionType", "appVersion", "operatingSystem" } as JSON to the configured
/// address; the server answers 2xx when it has stored the report, else { "error": "…" }.
/// </summary>
public sealed class HttpErrorReportSender(IHttpClientFactory httpClientFactory, ErrorReportingOptions options) : IErrorReportSender
{
    private sealed record ServerAnswer(string? Error);

    public async Task<ErrorReportSendResult> SendAsync(ErrorReport report, string comment, string email, CancellationToken cancellationToken)
    {
        try
        {
            using var client = httpClientFactory.CreateClient("ErrorReportServer");
            // JsonSerializerOptions.Web writes camelCase names, which gives the keys listed above.
            // The report body is the same text that the error log stores.
            using var response = await client.PostAsJsonAsync(options.ServerUrl, new
            {
                Report = ErrorReportFactory.ToText(report),
                Comment = comment,
                Email = email,
                report.ExceptionType,
                report.AppVersion,
                report.OperatingSystem,
            }, JsonSerializerOptions.Web, cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                return ErrorReportSendResult.Success;
            }

            var answer = await ReadAnswerAsync(response, cancellationToken);
            // Example: a 413 reply whose body is not JSON reads as null, which gives "The report
            // server refused the report: status 413."
            return ErrorReportSendResult.Failure(
                $"The report server refused the report: {answer?.Error ?? $"status {(int)response.StatusCode}"}.");
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // A timeout arrives as a TaskCanceledException while the caller's token is not
            // cancelled, so it lands here. A real cancellation, or any other exception, leaves the
            // method.
            return ErrorReportSendResult.Failure($"Could not reach the report server: {exception.Message}");
        }
    }

    private static async Task<ServerAnswer?> ReadAnswerAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<ServerAnswer>(JsonSerializerOptions.Web, cancellationToken);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
