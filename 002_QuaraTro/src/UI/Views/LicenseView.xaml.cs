using System.Windows.Controls;

namespace QuaraTro.UI.Views
{
    public partial class LicenseView : UserControl
    {
        public LicenseView()
        {
            // Creates the named controls that Caliburn.Micro matches to the view model by name; the
            // password box reports its changes through Message.Attach.
            InitializeComponent();
        }
    }
}
