/*
 * Wires the licensing feature into the dependency injection container: configuration-bound
 * options, a named HTTP client, file-backed storage, token verification, client identity, the
 * interactor, and a settings view model. The services are singletons, so one instance of each is
 * shared for the container's lifetime.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SshTunnelManager.Modules.Licensing.Application;
using SshTunnelManager.Modules.Licensing.Application.Abstractions;
using SshTunnelManager.Modules.Licensing.Application.Interactors;
using SshTunnelManager.Modules.Licensing.Contracts;
using SshTunnelManager.Modules.Licensing.Domain.Repositories;
using SshTunnelManager.Modules.Licensing.Infrastructure.Machine;
using SshTunnelManager.Modules.Licensing.Infrastructure.Persistence.Repositories;
using SshTunnelManager.Modules.Licensing.Infrastructure.Security;
using SshTunnelManager.Modules.Licensing.Infrastructure.Server;
using SshTunnelManager.Modules.Licensing.UI.ViewModels;
using SshTunnelManager.Shared.Modularity;
using SshTunnelManager.Shared.Persistence;
using SshTunnelManager.Shared.UI;

namespace SshTunnelManager.Modules.Licensing;

/// <summary>
/// Module registering the licensing services and the licensing settings section.
/// </summary>
public sealed class LicensingModule : IModule
{
    private const string ConfigurationSection = "Licensing";

    /// <inheritdoc />
    public void RegisterServices(IServiceCollection services)
    {
        // The options are bound when first resolved, not at registration, so a missing "Licensing"
        // section only throws on the first resolution.
        services.AddSingleton(provider =>
            provider.GetRequiredService<IConfiguration>().GetSection(ConfigurationSection).Get<LicensingOptions>()
            ?? throw new InvalidOperationException($"The \"{ConfigurationSection}\" configuration section is missing."));

        services.AddSingleton(TimeProvider.System);
        // Requests made through the "LicenseServer" named client time out after 15 seconds.
        services.AddHttpClient("LicenseServer", client => client.Timeout = TimeSpan.FromSeconds(15));

        services.AddSingleton<ILicenseRepository>(_ => new JsonLicenseRepository(AppPaths.LicenseFilePath));
        services.AddSingleton<ILicenseServerClient, HttpLicenseServerClient>();
        services.AddSingleton<ILicenseTokenVerifier, EcdsaLicenseTokenVerifier>();
        services.AddSingleton<IClientIdentityProvider, ClientIdentityProvider>();

        services.AddSingleton<LicenseInteractor>();
        // The factory returns the existing interactor singleton, so status readers share its
        // state; mapping the interface directly to the type would create a second instance.
        services.AddSingleton<ILicenseStatusProvider>(serviceProvider => serviceProvider.GetRequiredService<LicenseInteractor>());
    }

    /// <inheritdoc />
    public void RegisterViews(IServiceCollection services)
    {
        // Transient, so each resolution yields a fresh view model.
        services.AddTransient<ISettingsSection, LicenseViewModel>();
    }
}
