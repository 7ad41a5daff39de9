using Caliburn.Micro;
using QuaraTro.UI.ViewModels;
using System;
using System.Collections.Generic;

namespace QuaraTro.UI
{
    /// <summary>
    /// Caliburn.Micro bootstrapper without an application of its own. Every command looks up the
    /// one shell under the key "Shell".
    /// </summary>
    public class Bootstrapper : BootstrapperBase
    {
        public SimpleContainer Container;

        public Bootstrapper() : base(false)
        {
            Initialize();
        }

        protected override void Configure()
        {
            Container = new SimpleContainer();
            Container.Singleton<IWindowManager, WindowManager>();
            Container.Singleton<IEventAggregator, EventAggregator>();
            Container.RegisterSingleton(typeof(ShellViewModel), "Shell", typeof(ShellViewModel));
        }

        protected override object GetInstance(Type service, string key)
        {
            return Container.GetInstance(service, key);
        }

        protected override IEnumerable<object> GetAllInstances(Type service)
        {
            return Container.GetAllInstances(service);
        }

        protected override void BuildUp(object instance)
        {
            Container.BuildUp(instance);
        }

        /// <summary>
        /// Shows the ShellView for the shell. The window joins AppBar.UiApp.Windows.
        /// </summary>
        public void OpenMainWindow()
        {
            var shell = Container.GetInstance(null, "Shell");
            Container.GetInstance<IWindowManager>().ShowWindowAsync(shell);
        }
    }
}
