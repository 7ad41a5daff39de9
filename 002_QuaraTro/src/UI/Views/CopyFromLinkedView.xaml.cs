using System.Windows.Controls;

namespace QuaraTro.UI.Views
{
    public partial class CopyFromLinkedView : UserControl
    {
        public CopyFromLinkedView()
        {
            // Creates the named link list, sheet list and button that Caliburn.Micro binds by name.
            InitializeComponent();
        }
    }
}
