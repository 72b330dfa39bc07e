/*
 * Avalonia user control code-behind whose constructor builds the control from its markup.
 */
using Avalonia.Controls;

namespace GarroRo.Views;

public partial class BalanceView : UserControl
{
    public BalanceView()
    {
        // Named child controls from the markup exist only after this call.
        InitializeComponent();
    }
}
