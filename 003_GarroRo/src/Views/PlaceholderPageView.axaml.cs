using Avalonia.Controls;

namespace GarroRo.Views;

public partial class PlaceholderPageView : UserControl
{
    public PlaceholderPageView()
    {
        // Bindings compile against PlaceholderPageViewModel via x:DataType.
        InitializeComponent();
    }
}
