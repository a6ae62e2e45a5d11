using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SshTunnelManager.Shared.Persistence;
using SshTunnelManager.Shared.Security;
using SshTunnelManager.Shared.System.Autostart;
using SshTunnelManager.Shared.System.Updates;

namespace SshTunnelManager.Tests;

public sealed class FoundationTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("stm-foundation").FullName;

    public sealed class Sample
    {
        public string Name { get; set; } = "default";
        public List<int> Values { get; set; } = [];
    }

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public async Task JsonStoreRoundTripsAndRecoversFromACorruptFile()
    {
        var path = Path.Combine(_directory, "sample.json");
        string? corruptPath = null;
        var store = new AtomicJsonFileStore<Sample>(path, () => new Sample(), (file, _) => corruptPath = file);

        Assert.Equal("default", (await store.ReadAsync(CancellationToken.None)).Name);
        await store.WriteAsync(new Sample { Name = "saved", Values = [1, 2] }, CancellationToken.None);
        var read = await store.ReadAsync(CancellationToken.None);
        Assert.Equal("saved", read.Name);
        Assert.Equal([1, 2], read.Values);

        await File.WriteAllTextAsync(path, "{ not json");
        Assert.Equal("default", (await store.ReadAsync(CancellationToken.None)).Name);
        Assert.Equal(path, corruptPath);
        Assert.Single(Directory.GetFiles(_directory, "sample.json.corrupt-*"));
    }

    [Fact]
    public async Task SecretStoreKeepsSecretsEncryptedOnDisk()
    {
        var store = new EncryptedFileSecretStore(_directory);
        Assert.Null(await store.GetAsync("host:1", CancellationToken.None));

        await store.SetAsync("host:1", "hunter2-plain", CancellationToken.None);
        Assert.Equal("hunter2-plain", await store.GetAsync("host:1", CancellationToken.None));
        foreach (var file in Directory.GetFiles(_directory))
        {
            Assert.DoesNotContain("hunter2-plain", await File.ReadAllTextAsync(file));
        }

        Assert.Equal("hunter2-plain", await new EncryptedFileSecretStore(_directory).GetAsync("host:1", CancellationToken.None));
        await store.DeleteAsync("host:1", CancellationToken.None);
        Assert.Null(await store.GetAsync("host:1", CancellationToken.None));
    }

    [Fact]
    public async Task LinuxAutostartEntryIsCreatedAndRemoved()
    {
        var service = new LinuxAutostartService(_directory, "/opt/stm/SshTunnelManager");
        Assert.False(await service.IsEnabledAsync());

        await service.EnableAsync();
        Assert.True(await service.IsEnabledAsync());
        Assert.Contains("Exec=\"/opt/stm/SshTunnelManager\"", await File.ReadAllTextAsync(service.EntryPath));

        await service.DisableAsync();
        Assert.False(await service.IsEnabledAsync());
    }

    [Fact]
    public async Task UpdateCheckReportsOnlyANewerRelease()
    {
        var current = UpdateCheckService.CurrentVersion;
        var latest = current.ToString(3);
        using var server = new LocalHttpServer((_, _) => (200, $$"""{"version":"{{latest}}","downloadUrl":"https://example.invalid/{{latest}}"}"""));
        var services = new ServiceCollection().AddHttpClient().BuildServiceProvider();
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Updates:ManifestUrl"] = server.Url + "latest.json" })
            .Build();
        var service = new UpdateCheckService(services.GetRequiredService<IHttpClientFactory>(), configuration);

        Assert.False((await service.CheckForUpdatesAsync()).IsUpdateAvailable);

        latest = $"{current.Major}.{current.Minor}.{current.Build + 1}";
        var result = await service.CheckForUpdatesAsync();
        Assert.True(result.IsUpdateAvailable);
        Assert.Equal(latest, result.LatestVersion);
        Assert.Equal($"https://example.invalid/{latest}", result.DownloadUrl);
    }
}
