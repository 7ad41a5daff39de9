using System.Windows;

namespace QuaraTro.UI.Views
{
    public partial class ShellView : Window
    {
        public ShellView()
        {
            // Creates the ActiveItem host, which Caliburn.Micro binds by name to the shell's
            // active screen.
            InitializeComponent();
        }
    }
}
