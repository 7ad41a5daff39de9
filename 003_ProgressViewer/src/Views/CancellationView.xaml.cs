/*
 * Code-behind for a WPF user control whose constructor loads its XAML markup.
 */
using System.Windows.Controls;

namespace ProgressViewer.Views
{
    public partial class CancellationView : UserControl
    {
        public CancellationView()
        {
            InitializeComponent();
        }
    }
}
