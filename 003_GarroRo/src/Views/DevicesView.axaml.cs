/*
 * Avalonia user control code-behind whose constructor only builds the markup-declared layout.
 */
using Avalonia.Controls;

namespace GarroRo.Views;

public partial class DevicesView : UserControl
{
    public DevicesView()
    {
        // Creates the controls declared in the paired XAML markup.
        InitializeComponent();
    }
}
