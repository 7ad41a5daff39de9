using System.Windows.Controls;

namespace QuaraTro.UI.Views
{
    public partial class MainScreenView : UserControl
    {
        public MainScreenView()
        {
            // Creates the named lists and buttons that Caliburn.Micro binds to the view model by name.
            InitializeComponent();
        }
    }
}
