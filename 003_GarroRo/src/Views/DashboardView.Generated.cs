using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Data.Core;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using GarroRo.Core.ViewModels;
using GarroRo.Views.CompiledXaml;

// The build context and the bound properties that the server row template in DashboardView.cs
// builds its items with: ServerRowTemplate.CreateContext gives each row a context that tracks the
// elements being built, and XamlIlHelpers gives the row's compiled bindings their properties.

namespace GarroRo.Views
{
    public partial class DashboardView
    {
        private partial class ServerRowTemplate
        {
            private static XamlIlContext.Context<DashboardView> CreateContext(IServiceProvider serviceProvider) => new(serviceProvider);
        }
    }
}

namespace GarroRo.Views.CompiledXaml
{
    internal static class XamlIlContext
    {
        /// <summary>
        /// The build context of one template: the elements being built, innermost first and then
        /// the parents of the provider it was built with, and the property a markup extension is
        /// provided for.
        /// </summary>
        public sealed class Context<TRoot>(IServiceProvider provider)
            : IServiceProvider, IAvaloniaXamlIlParentStackProvider, IProvideValueTarget
        {
            private readonly Stack<object> _parents = new();

            public object? IntermediateRoot { get; set; }

            public object? ProvideTargetProperty { get; set; }

            public IEnumerable<object> Parents => _parents.Concat(
                (provider.GetService(typeof(IAvaloniaXamlIlParentStackProvider)) as IAvaloniaXamlIlParentStackProvider)?.Parents ?? []);

            object IProvideValueTarget.TargetObject => _parents.Peek();

            object IProvideValueTarget.TargetProperty => ProvideTargetProperty!;

            public void PushParent(object parent) => _parents.Push(parent);

            public void PopParent() => _parents.Pop();

            public object? GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : provider.GetService(serviceType);
        }
    }

    /// <summary>
    /// The properties the server row in DashboardView.cs binds, each read from its server item or
    /// from the dashboard: selection and its command, country, city, protocol, latency and signal.
    /// </summary>
    internal static class XamlIlHelpers
    {
        private static ClrPropertyInfo Property<TTarget, TValue>(string name, Func<TTarget, TValue> get) =>
            new(name, target => get((TTarget)target), null, typeof(TValue));

        public static IPropertyInfo IsSelectedProperty() => Property(nameof(ServerItemViewModel.IsSelected), (ServerItemViewModel x) => x.IsSelected);
        public static IPropertyInfo SelectServerCommandProperty() => Property(nameof(DashboardViewModel.SelectServerCommand), (DashboardViewModel x) => x.SelectServerCommand);
        public static IPropertyInfo CountryNameProperty() => Property(nameof(ServerItemViewModel.CountryName), (ServerItemViewModel x) => x.CountryName);
        public static IPropertyInfo CountryCodeProperty() => Property(nameof(ServerItemViewModel.CountryCode), (ServerItemViewModel x) => x.CountryCode);
        public static IPropertyInfo CityProperty() => Property(nameof(ServerItemViewModel.City), (ServerItemViewModel x) => x.City);
        public static IPropertyInfo ProtocolTextProperty() => Property(nameof(ServerItemViewModel.ProtocolText), (ServerItemViewModel x) => x.ProtocolText);
        public static IPropertyInfo HasProtocolProperty() => Property(nameof(ServerItemViewModel.HasProtocol), (ServerItemViewModel x) => x.HasProtocol);
        public static IPropertyInfo IsLatencyGoodProperty() => Property(nameof(ServerItemViewModel.IsLatencyGood), (ServerItemViewModel x) => x.IsLatencyGood);
        public static IPropertyInfo IsLatencyFairProperty() => Property(nameof(ServerItemViewModel.IsLatencyFair), (ServerItemViewModel x) => x.IsLatencyFair);
        public static IPropertyInfo IsLatencyPoorProperty() => Property(nameof(ServerItemViewModel.IsLatencyPoor), (ServerItemViewModel x) => x.IsLatencyPoor);
        public static IPropertyInfo LatencyTextProperty() => Property(nameof(ServerItemViewModel.LatencyText), (ServerItemViewModel x) => x.LatencyText);
        public static IPropertyInfo SignalLevelProperty() => Property(nameof(ServerItemViewModel.SignalLevel), (ServerItemViewModel x) => x.SignalLevel);
    }
}
