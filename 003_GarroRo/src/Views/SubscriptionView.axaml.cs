using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace GarroRo.Views
{
    public class SubscriptionView : UserControl
    {
        public SubscriptionView()
        {
            InitializeComponent(true);
        }

        /// <summary>
        /// Loads the markup only when loadXaml is true; the constructor always passes true.
        /// </summary>
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                AvaloniaXamlLoader.Load(this);
            }
        }
    }
}
