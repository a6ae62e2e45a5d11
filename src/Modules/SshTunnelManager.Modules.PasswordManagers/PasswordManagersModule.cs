/*
 * Wires the password-manager module into the host's dependency injection container and adds one
 * menu entry to the app's navigation. RegisterServices registers the JSON-backed connection
 * repository, the interactor, the KeePass and Bitwarden secret providers, the provider registry
 * and the cross-module contracts, all as singletons that share one instance for the app's
 * lifetime. RegisterViews registers the config editor factory as a singleton and the view model
 * and views as transients. The menu entry refers to PasswordManagersViewModel by type, which
 * RegisterViews also registers.
 */
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using SshTunnelManager.Modules.PasswordManagers.Application.Interactors;
using SshTunnelManager.Modules.PasswordManagers.Application.Providers;
using SshTunnelManager.Modules.PasswordManagers.Contracts;
using SshTunnelManager.Modules.PasswordManagers.Domain.Repositories;
using SshTunnelManager.Modules.PasswordManagers.Infrastructure.Persistence.Repositories;
using SshTunnelManager.Modules.PasswordManagers.Infrastructure.Providers.Bitwarden;
using SshTunnelManager.Modules.PasswordManagers.Infrastructure.Providers.KeePass;
using SshTunnelManager.Modules.PasswordManagers.UI;
using SshTunnelManager.Modules.PasswordManagers.UI.ConfigEditors;
using SshTunnelManager.Modules.PasswordManagers.UI.ViewModels;
using SshTunnelManager.Modules.PasswordManagers.UI.Views;
using SshTunnelManager.Shared.Modularity;
using SshTunnelManager.Shared.Persistence;
using SshTunnelManager.Shared.UI;
using ReactiveUI.Binding;

#nullable disable

namespace SshTunnelManager.Modules.PasswordManagers
{
    /// <summary>
    /// Provides the app-facing module entrypoint for password managers.
    /// </summary>
    public class PasswordManagersModule : IModule
    {
        /// <summary>
        /// Registers password manager services in the root container.
        /// </summary>
        /// <param name="services">The root service collection.</param>
        public void RegisterServices(IServiceCollection services)
        {
            // Repositories.
            services.AddSingleton<IPasswordManagerConnectionRepository>(_ =>
                new JsonPasswordManagerConnectionRepository(AppPaths.PasswordManagerConnectionsFilePath));

            // Interactors.
            services.AddSingleton<PasswordManagerConnectionsInteractor>();

            // External secret providers.
            services.AddSingleton<IExternalSecretProvider, KeePassSecretProvider>();
            // Both providers are registered under the same IExternalSecretProvider service type,
            // so resolving IEnumerable<IExternalSecretProvider> yields KeePass then Bitwarden in
            // registration order, while resolving a single IExternalSecretProvider returns only
            // the last one registered, Bitwarden.
            services.AddSingleton<IExternalSecretProvider, BitwardenSecretProvider>();
            services.AddSingleton<ExternalSecretProviderRegistry>();

            // Cross-module contracts.
            services.AddSingleton<IPasswordManagerCatalog, PasswordManagerCatalog>();
            // These are registered by interface, so code outside this module depends on the
            // contract types rather than the implementations.
            services.AddSingleton<IPasswordManagerUnlocker, PasswordManagerUnlocker>();
            services.AddSingleton<IExternalSecretPicker, ExternalSecretPicker>();
        }

        /// <summary>
        /// Registers password manager view models and views.
        /// </summary>
        /// <param name="services">The root service collection.</param>
        public void RegisterViews(IServiceCollection services)
        {
            services.AddSingleton<ProviderConfigEditorFactory>();

            // Transient lifetimes make every resolution create a new view model or view, so the
            // container keeps no UI state between resolutions, unlike the singletons above.
            services.AddTransient<PasswordManagersViewModel>();
            services.AddTransient<IViewFor<PasswordManagersViewModel>, PasswordManagersView>();
            services.AddTransient<IViewFor<PasswordManagerConnectionEditViewModel>, PasswordManagerConnectionEditView>();
        }

        /// <summary>
        /// Gets menu entries exposed by this module.
        /// </summary>
        /// <returns>The password manager menu entry.</returns>
        public IEnumerable<MenuEntry> GetMenuEntries()
        {
            // The third argument names the target by view-model type; it matches the transient
            // PasswordManagersViewModel registration in RegisterViews.
            yield return new MenuEntry(
                "Password managers",
                "Icon.Key2Line",
                typeof(PasswordManagersViewModel));
        }
    }
}
