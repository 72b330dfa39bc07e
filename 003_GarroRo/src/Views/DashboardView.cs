/*
 * Builds in code the visual tree for one server row of the dashboard list: a Button that holds a
 * six-column Grid with a country flag, name, city and protocol text, latency text, signal bars and
 * a radio mark. Each element is created, attached to its parent and given its properties and
 * bindings between BeginInit and EndInit. A shared XamlIlContext tracks the current parent and
 * target property so that binding and resource extensions can resolve. Most bindings read
 * properties of the row's own data item, while the command binding reaches the list's
 * DashboardViewModel through the nearest ItemsControl ancestor.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using GarroRo.Views.CompiledXaml;
using GarroRo.Controls;
using GarroRo.Core.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;

namespace GarroRo.Views;

public partial class DashboardView : UserControl
{
    private partial class ServerRowTemplate
    {
        /// <summary>
        /// Creates a fresh tree on each call and returns its root button; the service provider is
        /// used to create the context that resolves bindings and static resources.
        /// </summary>
        public static object Build(IServiceProvider serviceProvider)
        {
            // One context serves every element in the row, so each PushParent must be matched by a
            // PopParent. That keeps the context's current parent equal to the element an extension
            // is being applied to.
            XamlIlContext.Context<DashboardView> context = CreateContext(serviceProvider);

            // Builds a one-step path that reads the given property of the row's data item through
            // property-change notification, so the row follows later changes to that item.
            static CompiledBindingExtension BindTo(IPropertyInfo property) =>
                new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());

            // Sets the target property only while ProvideValue runs and then clears it, so a later
            // extension never sees a stale target. For class bindings the target passed in is a
            // string such as "class:selected" rather than an AvaloniaProperty.
            CompiledBinding ProvideBinding(CompiledBindingExtension extension, object targetProperty)
            {
                context.ProvideTargetProperty = targetProperty;
                CompiledBinding binding = extension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                return binding;
            }

            Button button = new Button();
            context.IntermediateRoot = button;
            // Initialization of the button is held open until the EndInit at the end, after its
            // whole subtree has been built.
            button.BeginInit();
            context.PushParent(button);
            button.Classes.Add("v");
            button.Classes.Add("row");
            // The "selected" class is present on the button only while the item's IsSelected value
            // is true.
            StyledElementExtensions.BindClass(button, "selected", ProvideBinding(BindTo(XamlIlHelpers.IsSelectedProperty()), "class:selected"), null);

            // The command path does not use the row item. It finds the first ItemsControl ancestor
            // (index 0), reads its DataContext, casts that to DashboardViewModel and takes
            // SelectServerCommand from it.
            CompiledBindingExtension commandBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Ancestor(typeof(ItemsControl), 0)
                .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                .TypeCast<DashboardViewModel>()
                .Property(XamlIlHelpers.SelectServerCommandProperty(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            button.Bind(Button.CommandProperty, ProvideBinding(commandBinding, Button.CommandProperty));
            // An empty binding path binds to the data context itself, so the command receives the
            // row's item as its parameter.
            button.Bind(Button.CommandParameterProperty, ProvideBinding(new CompiledBindingExtension(), Button.CommandParameterProperty));
            // Gives assistive technology the country name as the button's accessible name.
            button.Bind(AutomationProperties.NameProperty, ProvideBinding(BindTo(XamlIlHelpers.CountryNameProperty()), AutomationProperties.NameProperty));

            Grid grid = new Grid();
            grid.BeginInit();
            button.Content = grid;
            context.PushParent(grid);
            // Six columns: flag, details spanning an Auto column plus the star column, latency,
            // signal bars, radio; only the star column absorbs extra width.
            grid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)
            };

            // The flag has no Grid.SetColumn call, so it sits in column 0.
            CountryFlag countryFlag = new CountryFlag();
            countryFlag.BeginInit();
            grid.Children.Add(countryFlag);
            context.PushParent(countryFlag);
            countryFlag.Bind(CountryFlag.CodeProperty, ProvideBinding(BindTo(XamlIlHelpers.CountryCodeProperty()), CountryFlag.CodeProperty));
            countryFlag.Width = 34.0;
            countryFlag.Height = 23.0;
            countryFlag.VerticalAlignment = VerticalAlignment.Center;
            context.PopParent();
            countryFlag.EndInit();

            StackPanel detailsPanel = new StackPanel();
            detailsPanel.BeginInit();
            grid.Children.Add(detailsPanel);
            context.PushParent(detailsPanel);
            Grid.SetColumn(detailsPanel, 1);
            // Spanning columns 1 and 2 covers an Auto column plus the star column, so the details
            // panel receives the row's spare width.
            Grid.SetColumnSpan(detailsPanel, 2);
            detailsPanel.Margin = new Thickness(20.0, 0.0, 12.0, 0.0);
            detailsPanel.VerticalAlignment = VerticalAlignment.Center;
            detailsPanel.Spacing = 1.0;

            // The name docks left and the secondary text fills what is left, so a long secondary
            // text is measured against that width and trims with an ellipsis.
            DockPanel titlePanel = new DockPanel();
            titlePanel.BeginInit();
            detailsPanel.Children.Add(titlePanel);
            context.PushParent(titlePanel);
            titlePanel.HorizontalSpacing = 14.0;

            TextBlock nameText = new TextBlock();
            nameText.BeginInit();
            titlePanel.Children.Add(nameText);
            context.PushParent(nameText);
            nameText.FontSize = 16.0;
            nameText.FontWeight = FontWeight.SemiBold;
            nameText.Bind(TextBlock.TextProperty, ProvideBinding(BindTo(XamlIlHelpers.CountryNameProperty()), TextBlock.TextProperty));
            context.PopParent();
            nameText.EndInit();

            TextBlock secondaryText = new TextBlock();
            secondaryText.BeginInit();
            titlePanel.Children.Add(secondaryText);
            context.PushParent(secondaryText);
            secondaryText.Classes.Add("secondary");
            secondaryText.FontSize = 16.0;
            secondaryText.TextTrimming = TextTrimming.CharacterEllipsis;
            secondaryText.Bind(TextBlock.TextProperty, ProvideBinding(BindTo(XamlIlHelpers.CityProperty()), TextBlock.TextProperty));
            context.PopParent();
            secondaryText.EndInit();
            context.PopParent();
            titlePanel.EndInit();

            TextBlock protocolText = new TextBlock();
            protocolText.BeginInit();
            detailsPanel.Children.Add(protocolText);
            context.PushParent(protocolText);
            protocolText.Classes.Add("protocol");
            protocolText.Bind(TextBlock.TextProperty, ProvideBinding(BindTo(XamlIlHelpers.ProtocolTextProperty()), TextBlock.TextProperty));
            // When HasProtocol is false, the protocol line is hidden and takes no space in the
            // stack.
            protocolText.Bind(Visual.IsVisibleProperty, ProvideBinding(BindTo(XamlIlHelpers.HasProtocolProperty()), Visual.IsVisibleProperty));
            context.PopParent();
            protocolText.EndInit();
            context.PopParent();
            detailsPanel.EndInit();

            TextBlock latencyText = new TextBlock();
            latencyText.BeginInit();
            grid.Children.Add(latencyText);
            context.PushParent(latencyText);
            Grid.SetColumn(latencyText, 3);
            latencyText.FontSize = 15.0;
            latencyText.VerticalAlignment = VerticalAlignment.Center;
            latencyText.Classes.Add("latency");
            // Each latency class is bound to its own flag, so the item's values decide whether
            // good, fair or poor is applied. Nothing here forces exactly one of them to be set.
            StyledElementExtensions.BindClass(latencyText, "good", ProvideBinding(BindTo(XamlIlHelpers.IsLatencyGoodProperty()), "class:good"), null);
            StyledElementExtensions.BindClass(latencyText, "fair", ProvideBinding(BindTo(XamlIlHelpers.IsLatencyFairProperty()), "class:fair"), null);
            StyledElementExtensions.BindClass(latencyText, "poor", ProvideBinding(BindTo(XamlIlHelpers.IsLatencyPoorProperty()), "class:poor"), null);
            latencyText.Bind(TextBlock.TextProperty, ProvideBinding(BindTo(XamlIlHelpers.LatencyTextProperty()), TextBlock.TextProperty));
            context.PopParent();
            latencyText.EndInit();

            SignalBars signalBars = new SignalBars();
            signalBars.BeginInit();
            grid.Children.Add(signalBars);
            context.PushParent(signalBars);
            Grid.SetColumn(signalBars, 4);
            signalBars.Bind(SignalBars.LevelProperty, ProvideBinding(BindTo(XamlIlHelpers.SignalLevelProperty()), SignalBars.LevelProperty));
            signalBars.Width = 22.0;
            signalBars.Height = 17.0;
            // The right margin of 40 leaves a gap between the bars and the radio mark in the last
            // column.
            signalBars.Margin = new Thickness(16.0, 0.0, 40.0, 0.0);
            signalBars.VerticalAlignment = VerticalAlignment.Center;
            context.PopParent();
            signalBars.EndInit();

            Border radio = new Border();
            radio.BeginInit();
            grid.Children.Add(radio);
            context.PushParent(radio);
            Grid.SetColumn(radio, 5);
            radio.Classes.Add("radio");
            // "on" follows the same IsSelected value as the button's "selected" class, so the
            // radio and the row highlight change together.
            StyledElementExtensions.BindClass(radio, "on", ProvideBinding(BindTo(XamlIlHelpers.IsSelectedProperty()), "class:on"), null);
            radio.VerticalAlignment = VerticalAlignment.Center;

            Path checkMark = new Path();
            checkMark.BeginInit();
            radio.Child = checkMark;
            context.PushParent(checkMark);
            context.ProvideTargetProperty = Path.DataProperty;
            // The "IconCheck" resource is looked up with the path's Data property as the target.
            // The result is handled in two ways below: a binding is applied with Bind, and any
            // other value is cast to Geometry, which gives null Data if the value is not a
            // geometry.
            object checkIcon = new StaticResourceExtension("IconCheck").ProvideValue(context);
            context.ProvideTargetProperty = null;
            if (checkIcon is BindingBase checkIconBinding)
            {
                checkMark.Bind(Path.DataProperty, checkIconBinding);
            }
            else
            {
                checkMark.Data = checkIcon as Geometry;
            }
            checkMark.Stroke = new ImmutableSolidColorBrush(Colors.White);
            checkMark.StrokeThickness = 2.4;
            checkMark.StrokeLineCap = PenLineCap.Round;
            checkMark.StrokeJoin = PenLineJoin.Round;
            checkMark.Width = 12.0;
            checkMark.Height = 10.0;
            checkMark.Stretch = Stretch.Uniform;
            // The check mark is shown only while the item is selected.
            checkMark.Bind(Visual.IsVisibleProperty, ProvideBinding(BindTo(XamlIlHelpers.IsSelectedProperty()), Visual.IsVisibleProperty));
            context.PopParent();
            checkMark.EndInit();
            // From here the remaining parents are closed in reverse order of opening (radio, grid,
            // button), each PopParent coming before the matching EndInit.
            context.PopParent();
            radio.EndInit();
            context.PopParent();
            grid.EndInit();
            context.PopParent();
            button.EndInit();
            return button;
        }
    }
}
