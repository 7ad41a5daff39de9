using Caliburn.Micro;
using ServiceStack.Data;
using ServiceStack.OrmLite;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ProgressViewer.ViewModels
{
    /// <summary>
    /// Root of the window. The add-in starts the program with "<setup instance id> <heartbeat
    /// database path>"; the shell opens that database and shows the run's progress, then the
    /// lost-heartbeat or cancellation screen when the progress screen publishes that message.
    /// </summary>
    public class ShellViewModel : Conductor<Screen>, IHandle<string>
    {
        private readonly IEventAggregator _eventAggregator;

        /// <summary>
        /// The heartbeat database that the add-in writes. Every screen opens its connections here.
        /// </summary>
        public static IDbConnectionFactory DbFactory { get; set; }

        public ShellViewModel(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;

            // [0] is the executable.
            var args = Environment.GetCommandLineArgs();
            DbFactory = new OrmLiteConnectionFactory(args[2], SqliteDialect.Provider);

            _eventAggregator.SubscribeOnPublishedThread(this);
            _ = ActivateItemAsync(new ProgressViewModel(_eventAggregator, args[1]));
        }

        public Task HandleAsync(string message, CancellationToken cancellationToken)
        {
            if (message == "LostHeartbeat")
            {
                return ActivateItemAsync(new LostHeartbeatViewModel(_eventAggregator), cancellationToken);
            }

            if (message == "Cancellation")
            {
                return ActivateItemAsync(new CancellationViewModel(_eventAggregator), cancellationToken);
            }

            return Task.CompletedTask;
        }
    }
}
