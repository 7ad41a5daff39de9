/*
 * Code-behind for a WPF user control whose constructor just loads the XAML layout.
 */
using System.Windows.Controls;

namespace ProgressViewer.Views
{
    public partial class ProgressView : UserControl
    {
        public ProgressView()
        {
            InitializeComponent();
        }
    }
}
