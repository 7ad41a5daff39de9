using System.Windows.Controls;

namespace QuaraTro.UI.Views
{
    public partial class RefactorView : UserControl
    {
        public RefactorView()
        {
            // Creates the search and preview lists that Caliburn.Micro binds to the view model by name.
            InitializeComponent();
        }
    }
}
