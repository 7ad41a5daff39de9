using QuaraTro.Commands;
using QuaraTro.Helpers;
using Caliburn.Micro;
using System;
using System.Threading;
using System.Threading.Tasks;
using static QuaraTro.AppBar;

namespace QuaraTro.UI.ViewModels
{
    /// <summary>
    /// Hosts one active screen at a time. It handles the string messages that child view models
    /// publish.
    /// </summary>
    public class ShellViewModel : Conductor<Screen>.Collection.OneActive,
                                  IHandle<string>

    {
        private readonly IEventAggregator _eventAggregator;
        private readonly IWindowManager _windowManager;

        public Caliburn.Micro.Screen LastScreen { get; set; }

        public ShellViewModel(IEventAggregator eventAggregator, IWindowManager windowManager)
        {
            _eventAggregator = eventAggregator;
            _windowManager = windowManager;

            //Passing in the reference to this shell view model
            //to sucscribe for async messages between view models.
            _eventAggregator.SubscribeOnPublishedThread(this);

            RouteView();
        }

        public void BringWindowToFront()
        {
        }

        /// <summary>
        /// AppBar.RevitCaller picks the first screen. Any other value leaves no active item.
        /// </summary>
        private void RouteView()
        {
            if (AppBar.RevitCaller == "License")
            {
                LastScreen = new LicenseViewModel(_eventAggregator);
                ActivateItemAsync(LastScreen);
                return;
            }

            if (AppBar.RevitCaller == "Refactor")
            {
                LastScreen = new RefactorViewModel(_eventAggregator);
                ActivateItemAsync(LastScreen);
                return;
            }

            if (AppBar.RevitCaller == "ProjectSetup")
            {
                LastScreen = new MainScreenViewModel(_eventAggregator);
                ActivateItemAsync(LastScreen);
                return;
            }

            if (AppBar.RevitCaller == "CopyFromLinkedModel")
            {
                LastScreen = new CopyFromLinkedViewModel(_eventAggregator);
                ActivateItemAsync(LastScreen);
                return;
            }
        }
        
        public void OpenMainScreenViewModel()
        {
            LastScreen = new MainScreenViewModel(_eventAggregator);
            ActivateItemAsync(LastScreen);
        }

        public void OpenLicenseViewModel()
        {
            LastScreen = new LicenseViewModel(_eventAggregator);
            ActivateItemAsync(LastScreen);
        }

        public void OpenCopyFromLinkedModelViewModel()
        {
            LastScreen = new CopyFromLinkedViewModel(_eventAggregator);
            ActivateItemAsync(LastScreen);
        }

        public void OnClose(EventArgs eventArgs)
        {
        }

        public void OpenRefactorViewModel()
        {
            LastScreen = new RefactorViewModel(_eventAggregator);
            ActivateItemAsync(LastScreen);
        }

        /// <summary>
        /// Method used to handle messages sent by other
        /// view models
        /// </summary>
        /// <param name="message"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public Task HandleAsync(string message, CancellationToken cancellationToken)
        {
            // Each check is independent, so a message could match more than one branch.
            if (message == "Open.Settings")
            {
                // In OneActive mode, activating settings replaces the current screen.
                ActivateItemAsync(new TradeSettingsViewModel(_eventAggregator));
            }

            if (message == "Close.Settings")
            {
                // Leaving settings returns to the main screen rather than closing the window.
                _ = DeactivateItemAsync(ActiveItem, true, CancellationToken.None);
                _ = ActivateItemAsync(new MainScreenViewModel(_eventAggregator));
            }

            if (message == "Close.License")
            {
                TryCloseAsync(null);
            }

            if (message == "Close.FindReplace")
            {
                TryCloseAsync(null);
            }

            // The message must look like "Run.<setup instance id>" because the text after the first
            // dot is used as the setup instance id.
            if (message.StartsWith("Run"))
            {
                // Raise the Revit event first. Then start the progress viewer with the setup instance
                // id and heartbeat database path as quoted arguments, and close the shell.
                ProjectSetup.ExternalEvent.Raise();
                var projectSetupInstanceId = message.Split('.')[1];
                var progressViewerProcess = new System.Diagnostics.Process();
                progressViewerProcess.StartInfo.FileName = AppBar.ProgressViewerPath;
                progressViewerProcess.StartInfo.Arguments = $"\"{projectSetupInstanceId}\" \"{AppBar.HeartbeatDbPath}\"";
                progressViewerProcess.Start();
                progressViewerProcess.Dispose();
                TryCloseAsync(null);
            }

            // The same rule applies here: the message must look like "Copy.<setup instance id>".
            if (message.StartsWith("Copy"))
            {
                CopyFromLinkedModel.ExternalEvent.Raise();
                var projectSetupInstanceId = message.Split('.')[1];
                var progressViewerProcess = new System.Diagnostics.Process();
                progressViewerProcess.StartInfo.FileName = AppBar.ProgressViewerPath;
                progressViewerProcess.StartInfo.Arguments = $"\"{projectSetupInstanceId}\" \"{AppBar.HeartbeatDbPath}\"";
                progressViewerProcess.Start();
                progressViewerProcess.Dispose();
                TryCloseAsync(null);
            }

            return Task.CompletedTask;
        }

        public override Task<bool> CanCloseAsync(CancellationToken cancellationToken = default)
        {
            //We override because some views should not just close,
            //others should return to the home page
            if (ActiveItem.GetType() == typeof(TradeSettingsViewModel))
            {
                _ = ActivateItemAsync(new MainScreenViewModel(_eventAggregator));
                return Task.FromResult(false);
            }
            // Every other close marks the window as closed for AppBar before the base check runs.
            AppBar.WindowClosed = true;
            return base.CanCloseAsync(cancellationToken);
        }
    }
}
