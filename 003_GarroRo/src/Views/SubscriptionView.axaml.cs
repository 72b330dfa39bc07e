using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace GarroRo.Views
{
    public partial class SubscriptionView : UserControl
    {
        public SubscriptionView()
        {
            InitializeComponent(true);
        }
    }
}
