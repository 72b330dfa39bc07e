using Avalonia.Controls;

namespace GarroRo.Views;

public partial class StoreView : UserControl
{
    public StoreView()
    {
        // Bindings compile against StoreViewModel via x:DataType.
        InitializeComponent();
    }
}
