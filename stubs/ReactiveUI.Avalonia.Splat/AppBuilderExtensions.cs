// Stand-in for ReactiveUI.Avalonia.Splat's UseReactiveUIWithMicrosoftDependencyResolver (the package is not served):
// the Microsoft DI container holds the app's services and ReactiveUI's Splat locator resolves them from it.
using Avalonia;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI.Builder;
using Splat;

namespace ReactiveUI.Avalonia.Splat;

public static class AppBuilderExtensions
{
    /// <summary>
    /// Sets ReactiveUI up for Avalonia with the app's services in a Microsoft DI container. Once Avalonia is set up, the
    /// container is built, every service type it holds is resolvable through Splat's locator (so ReactiveUI finds the
    /// registered IViewFor&lt;T&gt; views), and <paramref name="withServiceProvider"/> receives the built provider.
    /// </summary>
    public static AppBuilder UseReactiveUIWithMicrosoftDependencyResolver(
        this AppBuilder builder,
        Action<IServiceCollection> configureServices,
        Action<IServiceProvider>? withServiceProvider = null,
        Action<ReactiveUIBuilder>? withReactiveUIBuilder = null)
    {
        var services = new ServiceCollection();
        configureServices(services);

        return builder
            .UseReactiveUI(reactiveUIBuilder => withReactiveUIBuilder?.Invoke(reactiveUIBuilder))
            .AfterSetup(_ =>
            {
                var serviceProvider = services.BuildServiceProvider();
                foreach (var serviceType in services.Select(descriptor => descriptor.ServiceType).Distinct())
                {
                    AppLocator.CurrentMutable.Register(() => serviceProvider.GetService(serviceType), serviceType);
                }

                withServiceProvider?.Invoke(serviceProvider);
            });
    }
}
