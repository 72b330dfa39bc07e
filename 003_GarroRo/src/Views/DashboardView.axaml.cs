using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using GarroRo.Core.ViewModels;

namespace GarroRo.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        // Loads DashboardView.axaml; its bindings compile against DashboardViewModel via x:DataType.
        InitializeComponent();
        // Each server row comes from the compiled row template in DashboardView.cs, built over a
        // root provider whose resources are the application's, as the XAML loader's are.
        ServerList.ItemTemplate = new FuncDataTemplate<ServerItemViewModel>(
            (_, _) => (Control)ServerRowTemplate.Build(XamlIlRuntimeHelpers.CreateRootServiceProviderV2()), true);
    }
}
