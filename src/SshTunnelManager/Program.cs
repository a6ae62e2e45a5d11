/*
 * Starts the program: it records fatal exceptions from any thread and from startup, creates the
 * application directories and runs Avalonia with a classic desktop lifetime. BuildAvaloniaApp
 * registers shared singletons plus each module's services and views in the Microsoft container
 * through ReactiveUI. It then hands the built provider to App.Services and routes ReactiveUI
 * handler exceptions to the error-reporting module. Configuration is read from JSON files embedded
 * as assembly resources.
 */
using System.Reflection;
using Avalonia;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using ReactiveUI.Avalonia.Splat;
using SshTunnelManager.Host.UI.ViewModels;
using SshTunnelManager.Modules.ErrorReporting;
using SshTunnelManager.Modules.ErrorReporting.Contracts;
using SshTunnelManager.Modules.Licensing;
using SshTunnelManager.Modules.PasswordManagers;
using SshTunnelManager.Modules.Settings;
using SshTunnelManager.Modules.SshHosts;
using SshTunnelManager.Modules.Tunnels;
using SshTunnelManager.Shared.Modularity;
using SshTunnelManager.Shared.Persistence;
using SshTunnelManager.Shared.Security;
using SshTunnelManager.Shared.System.Autostart;
using SshTunnelManager.Shared.System.Updates;
using SshTunnelManager.Shared.UI;
using SshTunnelManager.Shared.UI.Dialogs;

namespace SshTunnelManager.Host;

public static class Program
{
    /// <summary>
    /// Registration follows this order, so GetServices&lt;IModule&gt; in App yields the modules in
    /// the same order; that sets the order of tray items and of OnStartedAsync calls.
    /// </summary>
    private static readonly IModule[] Modules =
    [
        new TunnelsModule(),
        new SshHostsModule(),
        new PasswordManagersModule(),
        new SettingsModule(),
        new LicensingModule(),
        new ErrorReportingModule()
    ];

    [STAThread]
    public static void Main(string[] args)
    {
        // A crash on a background thread kills the process as well; the Avalonia handlers installed
        // once the UI is running cannot see these.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // ExceptionObject is typed as object; anything that is not an Exception is not
            // recorded.
            if (e.ExceptionObject is Exception exception)
            {
                FatalErrorRecorder.Record(exception, "Application");
            }
        };

        try
        {
            // Inside the try, so a failure creating directories is also recorded as a startup
            // crash.
            AppPaths.EnsureDirectoriesExist();
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            // A failure before ShellView exists unwinds past the Avalonia lifetime; leave a report behind first.
            FatalErrorRecorder.Record(ex, "Startup");
            // Rethrows with the original stack, so the process still ends after the report is
            // written.
            throw;
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .UseReactiveUIWithMicrosoftDependencyResolver(services =>
            {
                services.AddSingleton<IConfiguration>(BuildConfiguration());
                services.AddHttpClient();

                services.AddSingleton<MainWindowAccessor>();
                services.AddSingleton<DialogService>();
                // The factories run on first resolution, and the instance is then reused as a
                // singleton.
                services.AddSingleton<ISecretStore>(_ => SecretStoreFactory.Create());
                services.AddSingleton<IAutostartService>(_ => AutostartServiceFactory.Create());
                services.AddSingleton<UpdateCheckService>();
                services.AddSingleton<ShellViewModel>();
                // IScreen resolves to the same ShellViewModel instance, so routing and the shell
                // share one object.
                services.AddSingleton<IScreen>(serviceProvider => serviceProvider.GetRequiredService<ShellViewModel>());

                foreach (var module in Modules)
                {
                    // Registered as IModule because that is the loop variable's static type; these
                    // are the instances App enumerates.
                    services.AddSingleton(module);
                    module.RegisterServices(services);
                    module.RegisterViews(services);
                }
            },
            serviceProvider =>
            {
                App.Services = serviceProvider;
            },
            // Route every ReactiveUI handler exception to the global error-reporting module.
            builder => builder.WithExceptionHandler(new UnhandledErrorObserver("ReactiveUI")))
            .WithInterFont()
            .LogToTrace();

    private static IConfiguration BuildConfiguration()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var builder = new ConfigurationBuilder();

        // Later sources override earlier ones, so values in appsettings.Development.json win. A
        // resource that is not embedded is simply skipped.
        foreach (var resourceName in new[] { "appsettings.json", "appsettings.Development.json" })
        {
            var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream is not null)
            {
                builder.AddJsonStream(stream);
            }
        }

        return builder.Build();
    }
}

/// <summary>
/// Routes an observer's failures to the global error handler once the application services are available.
/// </summary>
internal sealed class UnhandledErrorObserver(string source) : IObserver<Exception>
{
    /// <summary>
    /// Before Services is assigned, or with no handler registered, the null-conditional chain drops
    /// the exception.
    /// </summary>
    public void OnNext(Exception value)
        => App.Services?.GetService<IUnhandledErrorHandler>()?.Handle(value, source);

    /// <summary>
    /// An error from the observed sequence is reported like any other exception.
    /// </summary>
    public void OnError(Exception error) => OnNext(error);

    public void OnCompleted()
    {
    }
}
