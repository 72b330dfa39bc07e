using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using GarroRo.Core.ViewModels;
using GarroRo.Core.Localization;

namespace GarroRo.Views;

public partial class ServersView : UserControl
{
    public ServersView()
    {
        // Loads the compiled XAML; bindings rely on a ServersPageViewModel DataContext.
        InitializeComponent();
    }
}
