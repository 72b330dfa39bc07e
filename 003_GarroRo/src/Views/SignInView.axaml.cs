using Avalonia.Controls;

namespace GarroRo.Views;

/// <summary>
/// Sign-in / status card.
/// </summary>
public partial class SignInView : UserControl
{
    /// <summary>
    /// Layout and bindings live in the paired axaml; DataContext must be a ShellViewModel.
    /// </summary>
    public SignInView()
    {
        InitializeComponent();
    }
}
