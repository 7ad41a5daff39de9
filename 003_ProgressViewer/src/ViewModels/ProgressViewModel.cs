/*
 * Tracks one project setup by polling its Heartbeat row every 100 ms and copying the current step,
 * percent complete and elapsed time into bound properties. When the row reports completion, the
 * timers stop, a chime plays and, if a phone number was accepted, one SMS goes out through Twilio.
 * A cancel acknowledgement or a heartbeat older than 20 seconds instead stops polling, closes the
 * screen and publishes a string on the event aggregator. Numbers are checked with the Twilio
 * lookup service before acceptance. Setters raise no change events, so each method notifies every
 * property it changes.
 */
using Caliburn.Micro;
using ProgressViewer.Models;
using ServiceStack.Data;
using ServiceStack.OrmLite;
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Twilio;
using Twilio.Rest.Api.V2010.Account;
using Twilio.Types;

namespace ProgressViewer.ViewModels
{
    public class ProgressViewModel : Screen
    {
        int _progressBar;
        IEventAggregator _eventAggregator;
        /// <summary>
        /// Identifies the single Heartbeat row this view follows; every read and the cancel update
        /// filter on it.
        /// </summary>
        private readonly string _projectSetupInstanceId;
        private string _currentItem;
        private string _phoneNumber;
        private string _elapsedMinutes;
        private string _elapsedSeconds;
        public string AssemblyPath { get; set; }
        /// <summary>
        /// Set only after Twilio accepts a message, so SendNotification sends at most one SMS per
        /// view even if SetupComplete runs again.
        /// </summary>
        bool NotificationSent { get; set; }
        public bool SetupStarted { get; set; }
        public Visibility ShowPhoneError { get; set; }
        /// <summary>
        /// Holds the lookup's national-format number once AddNotification accepts it.
        /// SendNotification does nothing while it is null or empty, so clearing it turns the SMS
        /// off.
        /// </summary>
        public string CleanedPhoneNumber { get; set; }
        /// <summary>
        /// Like the other plain properties, this setter raises nothing; the view updates only after
        /// a matching NotifyOfPropertyChange.
        /// </summary>
        public string ElapsedMinutes
        {
            get => _elapsedMinutes;
            set => _elapsedMinutes = value;
        }
        public string ElapsedSeconds
        {
            get => _elapsedSeconds;
            set => _elapsedSeconds = value;
        }
        public string PhoneNumber 
        { 
            get => _phoneNumber;
            set => _phoneNumber = value;
        } 
        public Visibility NotificationSetupVisibility { get; set; }
        public Visibility NotificationVisibility { get; set; }
        public Visibility NotificationSentVisibility { get; set; }
        public Visibility CancelVisibility { get; set; }
        public Visibility CancellingVisibility { get; set; }
        public Visibility CloseWindowVisibility { get; set; }
        public BitmapImage Logo { get; set; }
        public BitmapImage BackgroundImage { get; set; }
        public int ProgressBar 
        { 
            get => _progressBar;
            set
            {
                _progressBar = value;
            }
        }
        public string CurrentItem
        {
            get => _currentItem;
            set => _currentItem = value;
        }

        readonly string TwilioAccountSID = "YOUR_TWILIO_ACCOUNT_SID";
        readonly string TwilioAuthToken = "YOUR_TWILIO_AUTH_TOKEN";

        public string TitleText { get; set; } = "Project Setup In Progress";

        /// <summary>
        /// The timer ticks on the UI dispatcher, so the tick handler can set bound properties
        /// directly. The stopwatch measures the time that is both shown and texted.
        /// </summary>
        public DispatcherTimer DispatcherTimer = new DispatcherTimer();
        public Stopwatch SetupStopwatch = new Stopwatch();

        public ProgressViewModel(IEventAggregator eventAggregator, string projectSetupInstanceId)
        {
            _eventAggregator = eventAggregator;
            _projectSetupInstanceId = projectSetupInstanceId;

            AssemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            Logo = new BitmapImage(new Uri(AssemblyPath + $"/Resources/logo_white.png"));
            BackgroundImage = new BitmapImage(new Uri(AssemblyPath + $"/Resources/05.png"));

            ProgressBar = 0;
            PhoneNumber = "";
            ElapsedMinutes = "0";
            ElapsedSeconds = "0";
            CurrentItem = "Starting Setup...";

            NotificationSetupVisibility = Visibility.Collapsed;
            NotificationVisibility = Visibility.Collapsed;
            NotificationSentVisibility = Visibility.Collapsed;
            CancelVisibility = Visibility.Visible;
            CancellingVisibility = Visibility.Collapsed;
            CloseWindowVisibility = Visibility.Collapsed;
            ShowPhoneError = Visibility.Collapsed;

            SetupStarted = false;

            // Polling starts in the constructor, so the Heartbeat row for this instance must exist
            // by the first tick, or First throws.
            StartTimers();
        }

        public void StartTimers()
        {
            DispatcherTimer.Tick += new EventHandler(setupTimer_Tick);
            // At 100 ms the database is read about ten times a second.
            DispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
            SetupStopwatch.Start();
            DispatcherTimer.Start();
        }

        public void SetupComplete(string projectName)
        {
            DispatcherTimer.Stop();
            SetupStopwatch.Stop();
            // The stopwatch is stopped first so the text and the SMS report the same frozen time.
            // Minutes and Seconds are components: 2 min 7.4 s gives "2" and "7".
            ElapsedMinutes = SetupStopwatch.Elapsed.Minutes.ToString();
            ElapsedSeconds = SetupStopwatch.Elapsed.Seconds.ToString();
            ProgressBar = 100;
            CurrentItem = "Project Setup Complete for " + projectName;
            TitleText = projectName + " Setup Completed in " + ElapsedMinutes + "m " + ElapsedSeconds + "s";
            NotificationVisibility = Visibility.Collapsed;
            NotificationSetupVisibility = Visibility.Collapsed;
            CancelVisibility = Visibility.Collapsed;
            CloseWindowVisibility = Visibility.Visible;
            NotifyOfPropertyChange(() => ProgressBar);
            NotifyOfPropertyChange(() => CurrentItem);
            NotifyOfPropertyChange(() => ElapsedMinutes);
            NotifyOfPropertyChange(() => ElapsedSeconds);
            NotifyOfPropertyChange(() => TitleText);
            NotifyOfPropertyChange(() => NotificationVisibility);
            NotifyOfPropertyChange(() => NotificationSetupVisibility);
            NotifyOfPropertyChange(() => CancelVisibility);
            NotifyOfPropertyChange(() => CloseWindowVisibility);
            // The chime is read from the Resources folder beside the executable.
            using (SoundPlayer player = new SoundPlayer(AssemblyPath + $"/Resources/done_chime.wav"))
            {
                player.Play();
            }
            // Sending runs last, after the view already shows completion.
            SendNotification(projectName);
        }

        private void SendNotification(string projectName)
        {
            if (NotificationSent)
            {
                return;
            }
            // No number was accepted through AddNotification, or it was removed, so no message is
            // sent.
            if (String.IsNullOrEmpty(CleanedPhoneNumber))
            {
                return;
            }
            TwilioClient.Init(TwilioAccountSID, TwilioAuthToken);
            var from = new PhoneNumber("+15555550100");
            // "%m" is the unpadded minutes component and "ss" is zero-padded seconds, so 2 min 7 s
            // reads "2m 07s".
            string messageBody = "Northwind Notification\nProject Setup Complete.\n" + projectName + "\nSetup Time: " + SetupStopwatch.Elapsed.ToString("%m") + "m " + SetupStopwatch.Elapsed.ToString("ss") + "s\n \n \nReply STOP to opt-out.";
            // A rejected request or an unreachable service sends nothing and shows no notice.
            try
            {
                MessageResource.Create(
                    from: from,
                    to: new Twilio.Types.PhoneNumber(CleanedPhoneNumber),
                    body: messageBody);
            }
            catch (Twilio.Exceptions.TwilioException)
            {
                return;
            }

            // Reached only when Create did not throw; the sent notice becomes visible.
            NotificationSent = true;
            NotificationSentVisibility = Visibility.Visible;
            NotifyOfPropertyChange(() => PhoneNumber);
            NotifyOfPropertyChange(() => NotificationSent);
            NotifyOfPropertyChange(() => NotificationSentVisibility);
        }

        public void HandleEnterPress(KeyEventArgs keyArgs)
        {
            // Return in the phone box submits the number the same way the add action does.
            if (keyArgs.Key == Key.Return)
            {
                AddNotification();
            }
        }

        public void setupTimer_Tick(Object sender, EventArgs e)
        {
            Heartbeat heartbeat;
            // Each tick opens its own connection from ShellViewModel's shared factory and disposes
            // it before acting on the row.
            using (IDbConnection db = ShellViewModel.DbFactory.Open())
            {
                // Select<Heartbeat>() reads every row, and First picks this instance's row in
                // memory. First throws if none matches.
                heartbeat = db.Select<Heartbeat>().First(x => x.ProjectSetupInstanceId == _projectSetupInstanceId);
            }
            // The checks are independent, not exclusive. After any of them, the step and percent
            // are still copied from this same row.
            if (heartbeat.CancelEventReceived)
            {
                RunCancelSuccess();
            }
            if (heartbeat.Completed)
            {
                SetupComplete(heartbeat.ProjectName);
            }
            // LastHeartbeat is compared with local time. A row written 21 s ago exceeds the 20 s
            // limit and triggers LostHeartbeat. It does not fire if setup has not started or if
            // the writer marked it safe to stop.
            TimeSpan span = DateTime.Now - heartbeat.LastHeartbeat;
            if (span.TotalSeconds > 20 && heartbeat.ProjectSetupStarted && !heartbeat.CanSafelyStopHeartbeat)
            {
                LostHeartbeat();
            }
            CurrentItem = heartbeat.CurrentStep;
            ProgressBar = heartbeat.PercentComplete;
            NotifyOfPropertyChange(() => CurrentItem);
            NotifyOfPropertyChange(() => ProgressBar);
            // Once SetupComplete stops the stopwatch, this block is skipped, so the final time it
            // wrote stays. Notifications fire only when the shown text changes.
            if (SetupStopwatch.IsRunning)
            {
                TimeSpan ts = SetupStopwatch.Elapsed;
                if (ts.Minutes.ToString() != ElapsedMinutes)
                {
                    ElapsedMinutes = ts.Minutes.ToString();
                    NotifyOfPropertyChange(() => ElapsedMinutes);
                }
                if (ts.Seconds.ToString() != ElapsedSeconds)
                {
                    ElapsedSeconds = ts.Seconds.ToString();
                    NotifyOfPropertyChange(() => ElapsedSeconds);
                }
            }
        }
        public void LostHeartbeat()
        {
            // The timer stops first so that no further polls run while the screen closes and the
            // message is handled.
            DispatcherTimer.Stop();
            TryCloseAsync();
            // Publishes the plain string "LostHeartbeat"; the subscriber that receives it decides
            // what follows.
            _eventAggregator.PublishOnUIThreadAsync("LostHeartbeat");
        }

        public void RunCancelSuccess()
        {
            DispatcherTimer.Stop();
            TryCloseAsync();
            // Publishes the plain string "Cancellation" after the row confirmed the cancel.
            _eventAggregator.PublishOnUIThreadAsync("Cancellation");
        }

        public void CancelSetup()
        {
            // Only records the request by setting CancelEventSent on this instance's row. The
            // screen changes once a later tick reads CancelEventReceived and calls
            // RunCancelSuccess.
            using (IDbConnection db = ShellViewModel.DbFactory.Open())
            {
                db.UpdateOnly(() => new Heartbeat { CancelEventSent = true },
                    where: h => h.ProjectSetupInstanceId == _projectSetupInstanceId);
            }
            // Hidden, unlike Collapsed, keeps the button's layout space while the cancelling
            // notice shows.
            CancelVisibility = Visibility.Hidden;
            CancellingVisibility = Visibility.Visible;
            NotifyOfPropertyChange(() => CancelVisibility);
            NotifyOfPropertyChange(() => CancellingVisibility);
        }

        public void AddNotification()
        {
            // An empty box is ignored without showing the error.
            if (PhoneNumber == "")
            {
                return;
            }
            (bool numberIsValid, string cleanedPhoneNumber) = CheckNumber(PhoneNumber);
            // CheckNumber calls the Twilio lookup on the caller's thread, so this waits until the
            // service answers or fails.
            if (!numberIsValid)
            {
                ShowPhoneError = Visibility.Visible;
                NotifyOfPropertyChange(() => ShowPhoneError);
                return;
            }

            // The lookup's formatted number, not the raw input, is what SendNotification texts
            // later.
            CleanedPhoneNumber = cleanedPhoneNumber;
            ShowPhoneError = Visibility.Collapsed;
            NotificationSetupVisibility = Visibility.Collapsed;
            NotificationVisibility = Visibility.Visible;
            NotifyOfPropertyChange(() => CleanedPhoneNumber);
            NotifyOfPropertyChange(() => ShowPhoneError);
            NotifyOfPropertyChange(() => NotificationSetupVisibility);
            NotifyOfPropertyChange(() => NotificationVisibility);
        }

        public void PhoneNumberFocusEvent()
        {
            ShowPhoneError = Visibility.Collapsed;
            NotifyOfPropertyChange(() => ShowPhoneError);
        }

        public void RemoveNotificationEvent()
        {
            // Clearing CleanedPhoneNumber is what cancels the SMS; SendNotification checks it, not
            // PhoneNumber.
            PhoneNumber = "";
            ShowPhoneError = Visibility.Collapsed;
            NotificationVisibility = Visibility.Collapsed;
            NotificationSetupVisibility = Visibility.Visible;
            CleanedPhoneNumber = "";
            NotifyOfPropertyChange(() => PhoneNumber);
            NotifyOfPropertyChange(() => ShowPhoneError);
            NotifyOfPropertyChange(() => NotificationVisibility);
            NotifyOfPropertyChange(() => NotificationSetupVisibility);
        }

        public void CloseWindow()
        {
            TryCloseAsync();
            // Exit ends the process with code 0 immediately, without awaiting the close started
            // above.
            System.Environment.Exit(0);
        }

        private (bool, string) CheckNumber(string phoneNumber)
        {
            // Init sets the credentials for Twilio's static client before the lookup call below.
            TwilioClient.Init(TwilioAccountSID, TwilioAuthToken);
            bool numberIsValid;
            string cleanedPhoneNumber;
            // A rejected number or an unreachable service counts as an invalid number.
            try
            {
                // The input is wrapped as a Twilio PhoneNumber and looked up with US as the
                // country, so a number typed without a leading + is read as a US number.
                var number = Twilio.Rest.Lookups.V1.PhoneNumberResource.Fetch(
                    pathPhoneNumber: new Twilio.Types.PhoneNumber(phoneNumber).ToString(),
                    countryCode: "US"
                );
                cleanedPhoneNumber = number.NationalFormat;
                // A response without a national format counts as invalid, so AddNotification shows
                // the phone error.
                if (number.NationalFormat == null)
                {
                    numberIsValid = false;
                }
                else
                {
                    numberIsValid = true;
                }
            }
            catch(Twilio.Exceptions.TwilioException)
            {
                // Invalid phone number
                numberIsValid = false;
                cleanedPhoneNumber = "";
            }
            return (numberIsValid, cleanedPhoneNumber);

        }
    }
}
