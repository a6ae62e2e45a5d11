/*
 * Posts licensing requests to the server's activate, validate and deactivate endpoints and sorts
 * each reply into an outcome. Success needs a 2xx status and a non-empty token. Any reply that
 * carries an error code is a refusal, whatever its status. Everything else counts as unreachable,
 * including bodies without either field, network errors and timeouts. A cancellation by the caller
 * propagates.
 */
using System.Net.Http.Json;
using System.Text.Json;
using SshTunnelManager.Modules.Licensing.Application;
using SshTunnelManager.Modules.Licensing.Application.Abstractions;

namespace SshTunnelManager.Modules.Licensing.Infrastructure.Server;

/// <summary>
/// Posts the request as JSON to {ServerBaseUrl}/activate, /validate or /deactivate. The server answers
/// { "token": "…" } on success and { "error": "code", "message": "…" } on a refusal.
/// </summary>
public sealed class HttpLicenseServerClient(IHttpClientFactory httpClientFactory, LicensingOptions options) : ILicenseServerClient
{
    private sealed record ServerAnswer(string? Token, string? Error, string? Message);

    public Task<LicenseServerResult> ActivateAsync(LicenseServerRequest request, CancellationToken cancellationToken) =>
        PostAsync("activate", request, cancellationToken);

    public Task<LicenseServerResult> ValidateAsync(LicenseServerRequest request, CancellationToken cancellationToken) =>
        PostAsync("validate", request, cancellationToken);

    public Task<LicenseServerResult> DeactivateAsync(LicenseServerRequest request, CancellationToken cancellationToken) =>
        PostAsync("deactivate", request, cancellationToken);

    private async Task<LicenseServerResult> PostAsync(string operation, LicenseServerRequest request, CancellationToken cancellationToken)
    {
        try
        {
            using var client = httpClientFactory.CreateClient("LicenseServer");
            // The base is made to end in exactly one slash so that the operation is appended. For
            // example, a base ending in /api gives /api/activate; without the slash, the relative
            // combine would replace the last segment and give /activate.
            var address = new Uri(new Uri(options.ServerBaseUrl.ToString().TrimEnd('/') + "/"), operation);
            using var response = await client.PostAsJsonAsync(address, request, JsonSerializerOptions.Web, cancellationToken);
            // The body is read before the status is checked, because a refusal carries its code in
            // the body.
            var answer = await ReadAnswerAsync(response, cancellationToken);

            if (response.IsSuccessStatusCode && answer?.Token is { Length: > 0 } token)
            {
                return new LicenseServerResult(LicenseServerOutcome.Success, token, null, null);
            }

            if (answer?.Error is { } errorCode)
            {
                return new LicenseServerResult(LicenseServerOutcome.Rejected, null, errorCode, answer.Message);
            }

            // Example: a 502 reply whose body holds no error code gives Unreachable with "The
            // server answered with status 502."
            return new LicenseServerResult(
                LicenseServerOutcome.Unreachable, null, null, $"The server answered with status {(int)response.StatusCode}.");
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // A timeout arrives as a TaskCanceledException while the caller's token is still
            // uncancelled, so it lands here. The caller's own cancellation is not caught.
            return new LicenseServerResult(LicenseServerOutcome.Unreachable, null, null, exception.Message);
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
