/*
 * Checks for a newer release by fetching a JSON manifest from the configured URL and comparing its
 * version with the entry assembly's. Without a configured URL it reports no update and makes no
 * request. The manifest's version and link are returned as received, even if the version fails to
 * parse.
 */
using System.Net.Http.Json;
using System.Reflection;
using Microsoft.Extensions.Configuration;

namespace SshTunnelManager.Shared.System.Updates;

public sealed record UpdateCheckResult(
    bool IsUpdateAvailable,
    string CurrentVersion,
    string? LatestVersion,
    string? DownloadUrl);

/// <summary>
/// Reads the latest-release manifest ({ "version": "1.2.0", "downloadUrl": "https://…" }) named by
/// the "Updates:ManifestUrl" setting and compares its version with the program's own.
/// </summary>
public sealed class UpdateCheckService(IHttpClientFactory httpClientFactory, IConfiguration configuration)
{
    private sealed record ReleaseManifest(string? Version, string? DownloadUrl);

    public static Version CurrentVersion { get; } =
        Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);

    public async Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
    {
        var current = CurrentVersion.ToString(3);
        var manifestUrl = configuration["Updates:ManifestUrl"];
        if (string.IsNullOrWhiteSpace(manifestUrl))
        {
            return new UpdateCheckResult(false, current, null, null);
        }

        using var client = httpClientFactory.CreateClient();
        var manifest = await client.GetFromJsonAsync<ReleaseManifest>(manifestUrl, cancellationToken).ConfigureAwait(false);
        // Version compares every part, so a manifest version of 1.2 (build undefined) sorts below
        // a current 1.2.0 and is not newer.
        var isNewer = Version.TryParse(manifest?.Version, out var latest) && latest > CurrentVersion;
        return new UpdateCheckResult(isNewer, current, manifest?.Version, manifest?.DownloadUrl);
    }
}
