/*
 * Starts the WPF application through Caliburn.Micro. The base class calls Configure to fill a
 * SimpleContainer with a shared window manager, event aggregator and ShellViewModel, then routes
 * every service lookup and build-up to that container. On startup it shows ShellViewModel as the
 * root window.
 */
using Caliburn.Micro;
using ProgressViewer.ViewModels;
using System;
using System.Collections.Generic;
using System.Windows;

namespace ProgressViewer
{
    public class ProgressViewBootstrapper : BootstrapperBase
    {
        private SimpleContainer _container;

        /// <summary>
        /// Passing true hooks the bootstrapper to the WPF Application's startup events. Initialize
        /// runs here so that Configure fills the container before OnStartup asks for
        /// ShellViewModel.
        /// </summary>
        public ProgressViewBootstrapper() : base(true)
        {
            Initialize();
        }

        protected override void Configure()
        {
            _container = new SimpleContainer();
            _container.Singleton<IWindowManager, WindowManager>();
            _container.Singleton<IEventAggregator, EventAggregator>();
            _container.Singleton<ShellViewModel>();
        }

        protected override object GetInstance(Type service, string key)
        {
            return _container.GetInstance(service, key);
        }

        protected override IEnumerable<object> GetAllInstances(Type service)
        {
            return _container.GetAllInstances(service);
        }

        protected override void BuildUp(object instance)
        {
            _container.BuildUp(instance);
        }

        protected override void OnStartup(object sender, StartupEventArgs e)
        {
            DisplayRootViewFor<ShellViewModel>();
        }

        /// <summary>
        /// Views and view models are matched only within this assembly.
        /// </summary>
        protected override IEnumerable<System.Reflection.Assembly> SelectAssemblies()
        {
            return new[] { System.Reflection.Assembly.GetExecutingAssembly() };
        }
    }
}
