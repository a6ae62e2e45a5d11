using System.Buffers.Text;
using System.Reactive.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using SshTunnelManager.Modules.Licensing;
using SshTunnelManager.Modules.Licensing.Application.Interactors;
using SshTunnelManager.Modules.Licensing.Application.Abstractions;
using SshTunnelManager.Modules.Licensing.Contracts;
using SshTunnelManager.Modules.Licensing.Domain.Entities;
using SshTunnelManager.Modules.Licensing.Domain.Repositories;
using SshTunnelManager.Modules.Licensing.Domain.ValueObjects;
using SshTunnelManager.Modules.Licensing.UI.ViewModels;
using SshTunnelManager.Shared.Persistence;
using SshTunnelManager.Shared.UI;

namespace SshTunnelManager.Tests;

public sealed class LicensingTests
{
    private readonly ECDsa _signingKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    private ServiceProvider Build(string serverUrl) =>
        TestHost.Build(TestHost.Configuration(serverUrl, _signingKey.ExportSubjectPublicKeyInfoPem()), new LicensingModule());

    private static LocalHttpServer RefusingServer() =>
        new((_, _) => (403, """{"error":"invalid_license_key","message":"no such key"}"""));

    private string Sign(LicenseClaims claims)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(claims, JsonSerializerOptions.Web);
        return Base64Url.EncodeToString(payload) + "." + Base64Url.EncodeToString(_signingKey.SignData(payload, HashAlgorithmName.SHA256));
    }

    [Fact]
    public async Task LicensePageLoadsFreeVersionAndShowsTheServersRefusal()
    {
        using var server = RefusingServer();
        using var services = Build(server.Url);
        var viewModel = Assert.IsType<LicenseViewModel>(services.GetRequiredService<ISettingsSection>());

        await viewModel.LoadCommand.Execute();
        Assert.Equal("Free version", viewModel.StatusText);

        viewModel.LicenseKeyInput = "ABCD-1234-EFGH";
        await viewModel.ActivateCommand.Execute();
        Assert.Equal("This license key is not valid.", viewModel.ErrorMessage);
        Assert.Equal("/activate", Assert.Single(server.Requests).Path);
        Assert.Contains("ABCD-1234-EFGH", server.Requests[0].Body);
    }

    [Fact]
    public async Task RefusedActivationStoresNothingAndKeepsTheFreeLimits()
    {
        using var server = RefusingServer();
        using var services = Build(server.Url);
        var interactor = services.GetRequiredService<LicenseInteractor>();

        var result = await interactor.ActivateAsync("ABCD-1234", CancellationToken.None);

        Assert.False(result.Succeeded);
        Assert.Equal("This license key is not valid.", result.ErrorMessage);
        Assert.False(File.Exists(AppPaths.LicenseFilePath));
        Assert.Equal(LicenseState.Unlicensed, (await interactor.GetStatusAsync(CancellationToken.None)).State);
        Assert.Equal(LicenseLimits.Free, await interactor.GetLimitsAsync(CancellationToken.None));
    }

    [Theory]
    [InlineData("")]
    [InlineData("ABCD 1234")]
    public async Task MalformedKeyIsRefusedBeforeAnyRequest(string key)
    {
        using var server = RefusingServer();
        using var services = Build(server.Url);

        var result = await services.GetRequiredService<LicenseInteractor>().ActivateAsync(key, CancellationToken.None);

        Assert.Equal("Enter a valid license key.", result.ErrorMessage);
        Assert.Empty(server.Requests);
    }

    [Fact]
    public async Task UnreachableServerIsReported()
    {
        string url;
        using (var server = RefusingServer())
        {
            url = server.Url;
        }

        using var services = Build(url);
        var result = await services.GetRequiredService<LicenseInteractor>().ActivateAsync("ABCD-1234", CancellationToken.None);

        Assert.StartsWith("Could not reach the license server.", result.ErrorMessage);
    }

    [Fact]
    public void SignedTokenIsVerifiedAndEvaluated()
    {
        using var services = Build("http://127.0.0.1:9/");
        var verifier = services.GetRequiredService<ILicenseTokenVerifier>();
        var machineId = services.GetRequiredService<IClientIdentityProvider>().MachineId;
        var now = DateTimeOffset.UtcNow;
        var key = LicenseKey.From("ABCD-1234");
        var token = Sign(new LicenseClaims("ABCD-1234", machineId, "Pro", "a@b.c", now.AddDays(-1), now.AddDays(7), now.AddDays(30)));

        Assert.True(verifier.TryVerify(token, out var claims));
        Assert.Equal(LicenseState.Active, claims.Evaluate(key, machineId, now));
        Assert.Equal(LicenseState.Inactive, claims.Evaluate(key, "another-machine", now));
        Assert.Equal(LicenseState.Expired, claims.Evaluate(key, machineId, now.AddDays(31)));
        Assert.Equal(LicenseState.ValidationRequired, claims.Evaluate(key, machineId, now.AddDays(8)));

        var tampered = Sign(claims with { Plan = "Free" }).Split('.')[0] + "." + token.Split('.')[1];
        Assert.False(verifier.TryVerify(tampered, out _));
        Assert.False(verifier.TryVerify("not a token", out _));
    }

    [Fact]
    public async Task DeactivationRemovesTheStoredLicense()
    {
        using var server = RefusingServer();
        using var services = Build(server.Url);
        await services.GetRequiredService<ILicenseRepository>().SaveAsync(
            new StoredLicense { Key = LicenseKey.From("ABCD-1234"), Token = "x.y" }, CancellationToken.None);
        var interactor = services.GetRequiredService<LicenseInteractor>();
        Assert.Equal(LicenseState.Inactive, (await interactor.GetDetailsAsync(CancellationToken.None)).State);

        var result = await interactor.DeactivateAsync(CancellationToken.None);

        Assert.True(result.Succeeded);
        Assert.Null(await services.GetRequiredService<ILicenseRepository>().GetAsync(CancellationToken.None));
    }

    [Fact]
    public async Task DeactivationRefusedForAnotherReasonKeepsTheStoredLicense()
    {
        using var server = new LocalHttpServer((_, _) => (429, """{"error":"rate_limited","message":"slow down"}"""));
        using var services = Build(server.Url);
        await services.GetRequiredService<ILicenseRepository>().SaveAsync(
            new StoredLicense { Key = LicenseKey.From("ABCD-1234"), Token = "x.y" }, CancellationToken.None);

        var result = await services.GetRequiredService<LicenseInteractor>().DeactivateAsync(CancellationToken.None);

        Assert.False(result.Succeeded);
        Assert.Equal("Too many attempts. Try again in a few minutes. The license was not deactivated.", result.ErrorMessage);
        Assert.NotNull(await services.GetRequiredService<ILicenseRepository>().GetAsync(CancellationToken.None));
    }
}
