/*
 * Registers the error-reporting services as singletons: options read from the "ErrorReporting"
 * configuration section, a named HTTP client with a 20-second timeout, the report sender, a
 * file-based crash store in the logs directory and the unhandled-error handler. The module adds no
 * views.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SshTunnelManager.Modules.ErrorReporting.Application;
using SshTunnelManager.Modules.ErrorReporting.Application.Abstractions;
using SshTunnelManager.Modules.ErrorReporting.Contracts;
using SshTunnelManager.Modules.ErrorReporting.Infrastructure.Persistence;
using SshTunnelManager.Modules.ErrorReporting.Infrastructure.Server;
using SshTunnelManager.Modules.ErrorReporting.UI;
using SshTunnelManager.Shared.Modularity;
using SshTunnelManager.Shared.Persistence;

namespace SshTunnelManager.Modules.ErrorReporting;

public sealed class ErrorReportingModule : IModule
{
    private const string ConfigurationSection = "ErrorReporting";

    public void RegisterServices(IServiceCollection services)
    {
        // Options are bound on first resolution. If the section is missing, the
        // InvalidOperationException is raised then, not at registration.
        services.AddSingleton(serviceProvider =>
            serviceProvider.GetRequiredService<IConfiguration>()
                .GetSection(ConfigurationSection).Get<ErrorReportingOptions>()
            ?? throw new InvalidOperationException($"The \"{ConfigurationSection}\" configuration section is missing."));

        // Any code that asks IHttpClientFactory for this client name gets the 20-second timeout.
        services.AddHttpClient("ErrorReportServer", client =>
        {
            client.Timeout = TimeSpan.FromSeconds(20);
        });

        services.AddSingleton<IErrorReportSender, HttpErrorReportSender>();
        // A factory lambda is used because the store is built from a directory path rather than
        // from injected services.
        services.AddSingleton<ICrashReportStore>(_ => new FileCrashReportStore(AppPaths.LogsDirectory));
        services.AddSingleton<IUnhandledErrorHandler, UnhandledErrorHandler>();
    }

    public void RegisterViews(IServiceCollection services)
    {
    }
}
