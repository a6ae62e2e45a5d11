using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Threading;
using SshTunnelManager.Host;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using SshTunnelManager.Shared.Modularity;
using SshTunnelManager.Shared.Persistence;
using SshTunnelManager.Shared.Security;
using SshTunnelManager.Shared.System.Autostart;
using SshTunnelManager.Shared.UI;
using SshTunnelManager.Shared.UI.Dialogs;

// The tests share the app's folders under one temp home.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SshTunnelManager.Tests;

/// <summary>Builds the modules' services the way Program does, with the app's folders under a temp home.</summary>
public static class TestHost
{
    /// <summary>
    /// One temp home is used for the whole test run.
    /// </summary>
    public static readonly string Home = Directory.CreateTempSubdirectory("stm-home").FullName;

    /// <summary>
    /// This runs when the assembly loads, before anything reads HOME or XDG_CONFIG_HOME to place
    /// the app's folders.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTempHome()
    {
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
    }

    /// <summary>An Avalonia UI thread whose dispatcher runs all the time, as in the program.</summary>
    private static readonly Lazy<Task> UiThread = new(() =>
    {
        var started = new TaskCompletionSource();
        new Thread(() =>
        {
            // The start-up update check runs only in the test that asks for it.
            Directory.CreateDirectory(AppPaths.AppDataDirectory);
            // This file is written before the app starts, so start-up does not check for updates.
            File.WriteAllText(AppPaths.SettingsFilePath, """{ "appSettings": { "isAutoCheckForUpdates": false } }""");
            HeadlessApp.BuildAvaloniaApp().SetupWithLifetime(new ClassicDesktopStyleApplicationLifetime());
            started.SetResult();
            // MainLoop keeps this thread dispatching. IsBackground lets the process exit when the
            // tests finish.
            Dispatcher.UIThread.MainLoop(CancellationToken.None);
        }) { IsBackground = true }.Start();
        return started.Task;
    });

    public static class HeadlessApp
    {
        public static AppBuilder BuildAvaloniaApp() => Program.BuildAvaloniaApp().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    /// <summary>Runs the test's body on the Avalonia UI thread and waits for all of it.</summary>
    public static async Task OnUiThread(Func<Task> body)
    {
        // The UI thread is started once, by the first test that needs it.
        await UiThread.Value;
        // InvokeAsync with a Func<Task> completes only when the body's task does.
        await Dispatcher.UIThread.InvokeAsync(body);
    }

    public sealed class Screen : IScreen
    {
        public RoutingState Router { get; } = new();
    }

    /// <summary>The configuration sections the modules read, with the licence server at the given address.</summary>
    public static Dictionary<string, string?> Configuration(string licenseServerUrl = "http://127.0.0.1:9/", string? tokenPublicKeyPem = null) => new()
    {
        ["Licensing:ServerBaseUrl"] = licenseServerUrl,
        ["Licensing:TokenPublicKeyPem"] = tokenPublicKeyPem ?? System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256).ExportSubjectPublicKeyInfoPem(),
        ["Licensing:PurchaseUrl"] = "https://example.invalid/buy",
        ["Licensing:RevalidationInterval"] = "7.00:00:00",
    };

    public static string DataFile(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);

    /// <summary>A stand-in from the repository's stubs/ folder.</summary>
    public static string Stub(string name)
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // This walks up from the output folder to the folder holding the solution file.
        while (!File.Exists(Path.Combine(directory.FullName, "SshTunnelManager.sln")))
        {
            directory = directory.Parent!;
        }

        return Path.Combine(directory.FullName, "stubs", name);
    }

    public static ServiceProvider Build(IDictionary<string, string?> configuration, params IModule[] modules)
    {
        // Each test starts on a new profile, whose folders Program.Main makes.
        if (Directory.Exists(AppPaths.AppDataDirectory))
        {
            Directory.Delete(AppPaths.AppDataDirectory, true);
        }

        AppPaths.EnsureDirectoriesExist();

        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(configuration).Build());
        services.AddHttpClient();
        services.AddSingleton<MainWindowAccessor>();
        services.AddSingleton<DialogService>();
        services.AddSingleton<ISecretStore>(_ => SecretStoreFactory.Create());
        services.AddSingleton<IAutostartService>(_ => AutostartServiceFactory.Create());
        services.AddSingleton<IScreen, Screen>();
        foreach (var module in modules)
        {
            // The module itself is registered as a singleton before its own services and views.
            services.AddSingleton(module);
            module.RegisterServices(services);
            module.RegisterViews(services);
        }

        return services.BuildServiceProvider();
    }

    /// <summary>Waits up to ten seconds for a condition that the code under test reaches asynchronously.</summary>
    public static async Task WaitUntilAsync(Func<Task<bool>> condition)
    {
        // This tries up to 200 times 50 ms apart, about ten seconds. The final check after the
        // loop also passes a condition met on the last try.
        for (var attempt = 0; attempt < 200 && !await condition(); attempt++)
        {
            await Task.Delay(50);
        }

        Assert.True(await condition());
    }
}
