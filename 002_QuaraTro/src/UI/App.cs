using System.Windows;

namespace QuaraTro.UI
{
    /// <summary>
    /// The add-in's WPF application. Revit has none, and one is allowed per AppDomain, so AppBar
    /// makes this one when a command first needs it. Closing the window does not end it.
    /// </summary>
    public class App : Application
    {
        public Bootstrapper Bootstrapper { get; set; }

        public App()
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Bootstrapper = new Bootstrapper();
        }
    }
}
