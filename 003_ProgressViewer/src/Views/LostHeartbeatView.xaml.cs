/*
 * Code-behind for a WPF user control; the constructor only loads its XAML markup.
 */
using System.Windows.Controls;

namespace ProgressViewer.Views
{
    public partial class LostHeartbeatView : UserControl
    {
        public LostHeartbeatView()
        {
            InitializeComponent();
        }
    }
}
