using System.Windows.Controls;

namespace QuaraTro.UI.Views
{
    public partial class TradeSettingsView : UserControl
    {
        public TradeSettingsView()
        {
            // Creates the trade grid and the DeleteDialogHost that DeleteTemplate closes.
            InitializeComponent();
        }
    }
}
