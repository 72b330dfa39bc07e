/*
 * Avalonia user control whose constructor only loads its companion XAML markup.
 */
using Avalonia.Controls;

namespace GarroRo.Views;

public partial class ServersView : UserControl
{
    public ServersView()
    {
        InitializeComponent();
    }
}
