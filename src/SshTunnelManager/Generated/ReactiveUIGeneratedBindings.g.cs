#nullable disable
namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    internal sealed class GeneratedBindingAttribute : Attribute
    {
        public GeneratedBindingAttribute(int version, string data) { }
    }
}

namespace ReactiveUI.Binding.Generated
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.ComponentModel;
    using global::System.Linq.Expressions;
    using global::System.Runtime.CompilerServices;
    using global::System.Windows.Input;
    using global::Avalonia.Media;
    using global::ReactiveUI;
    using global::ReactiveUI.Avalonia;
    using global::ReactiveUI.Binding;
    using global::ReactiveUI.Binding.Fallback;
    using global::ReactiveUI.Binding.Observables;

    namespace Interceptors.SshTunnelManager
    {
        using global::System.Runtime.CompilerServices;

        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
        internal static class __ReactiveUIGeneratedBindings
        {
            /// <summary>Installs the generated view resolver at module initialization.</summary>
            [ModuleInitializer]
            internal static void __RegisterViewDispatch()
            {
                global::ReactiveUI.Avalonia.DefaultViewLocator.SetGeneratedViewDispatch(__TryResolveView);
            }

            private static IViewFor __TryResolveView(object instance, string contract)
            {
                if (instance is global::SshTunnelManager.Host.UI.ViewModels.ShellViewModel && contract.Length is 0)
                {
                    return __ResolveView_0(contract);
                }

                return null;
            }

            private static IViewFor __ResolveView_0(string contract)
            {
                var resolvedContract = contract.Length is 0 ? (string)null : contract;
                var resolved = global::Splat.AppLocator.Current.GetService(typeof(global::ReactiveUI.IViewFor<global::SshTunnelManager.Host.UI.ViewModels.ShellViewModel>), resolvedContract);
                if (resolved is IViewFor<global::SshTunnelManager.Host.UI.ViewModels.ShellViewModel> service)
                {
                    return service;
                }

                return new global::SshTunnelManager.Host.UI.Views.ShellView();
            }


            /// <summary>
            /// Intercepts ReactiveObject.WhenAnyValue&lt;TObj, TRet&gt;(Expression&lt;Func&lt;TObj, TRet&gt;&gt; property1) calls
            /// at ShellViewModel.cs(35,29).
            /// </summary>
            [GeneratedBindingAttribute(1, "LOouIg43n3Rn/wD83UAWuhIFAABTaGVsbFZpZXdNb2RlbC5jcw==")]
            internal static IObservable<global::SshTunnelManager.Shared.UI.MenuEntry> __Intercept_WhenAnyValue_0000253AFA43337D(
                this global::SshTunnelManager.Host.UI.ViewModels.ShellViewModel objectToMonitor, Expression<Func<global::SshTunnelManager.Host.UI.ViewModels.ShellViewModel, global::SshTunnelManager.Shared.UI.MenuEntry>> property1, [CallerArgumentExpression("property1")] string property1Expression = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerLineNumber = 0)
            {
                return __WhenAnyValue_0000253AFA43337D(objectToMonitor);
            }

            private static IObservable<global::SshTunnelManager.Shared.UI.MenuEntry> __WhenAnyValue_0000253AFA43337D(
                global::SshTunnelManager.Host.UI.ViewModels.ShellViewModel obj)
            {
                    var plugin = ObservationAffinityChecker.FindHigherAffinityPlugin(
                        obj.GetType(),
                        "SelectedEntry",
                        10,
                        false);

                    if (plugin is null)
                    {
                        IObservable<global::SshTunnelManager.Shared.UI.MenuEntry> fallback;
                        fallback = new PropertyObservable<global::SshTunnelManager.Shared.UI.MenuEntry>(
                            (global::System.ComponentModel.INotifyPropertyChanged)obj,
                            "SelectedEntry",
                            static __o => ((global::SshTunnelManager.Host.UI.ViewModels.ShellViewModel)__o).SelectedEntry,
                            beforeChange: true);
                        return fallback;
                    }

                    return new PluginPropertyObservable<global::SshTunnelManager.Shared.UI.MenuEntry>(
                        plugin,
                        obj,
                        ((System.Linq.Expressions.Expression<System.Func<global::SshTunnelManager.Host.UI.ViewModels.ShellViewModel, global::SshTunnelManager.Shared.UI.MenuEntry>>)(
                            static __e => __e.SelectedEntry)).Body,
                        "SelectedEntry",
                        static __o => ((global::SshTunnelManager.Host.UI.ViewModels.ShellViewModel)__o).SelectedEntry,
                        beforeChange: false,
                        suppressWinRtEventWarning: false);
            }


        }
    }
}
