/*
 * Code-behind for a WPF window; the constructor loads the window's XAML markup.
 */
using System.Windows;

namespace ProgressViewer.Views
{
    public partial class ShellView : Window
    {
        public ShellView()
        {
            InitializeComponent();
        }
    }
}
