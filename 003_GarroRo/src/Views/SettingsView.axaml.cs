/*
 * Avalonia user control code-behind; its constructor only loads the markup-defined layout.
 */
using Avalonia.Controls;

namespace GarroRo.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        // Without this call, the control renders with no content.
        InitializeComponent();
    }
}
