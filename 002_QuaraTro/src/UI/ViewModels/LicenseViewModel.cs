/*
 * Signs the user in and out and keeps the result in the first Settings record of the license
 * LiteDB database. The constructor reads that record, refills the email and shows the sign-in or
 * sign-out panel depending on whether an auth token is stored. SignInButton posts email, password
 * and device fingerprint as JSON to an auth endpoint, writes the returned token and authorization
 * flags back to the record, and switches panels; SignOutButton clears them locally only. Every
 * database step reads the record with FindAll().First(), so the collection must already hold one
 * record or the call throws. CloseWindow publishes "Close.License" on the event aggregator.
 */
using QuaraTro.Helpers;
using QuaraTro.Models;
using Caliburn.Micro;
using LiteDB;
using Newtonsoft.Json;
using ServiceStack;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Encoding = System.Text.Encoding;

namespace QuaraTro.UI.ViewModels
{
    public class LicenseViewModel : Screen
    {
        private readonly IEventAggregator _eventAggregator;

        /// <summary>
        /// RequireSignIn and the two panel visibilities are always set together, the sign-in panel
        /// visible exactly when RequireSignIn is true.
        /// </summary>
        public bool RequireSignIn { get; set; }
        public BitmapImage Logo { get; set; }
        public string EmailBox { get; set; }
        /// <summary>
        /// A WPF font URI of the form "base#Password", naming the Password family found in the
        /// Resources folder.
        /// </summary>
        public string PasswordFont { get; set; }
        public string PasswordBox { get; set; }
        /// <summary>
        /// Filled by OnPasswordChanged because PasswordBox.Password is not a dependency property
        /// and can't be bound directly.
        /// </summary>
        public string PasswordValue { get; set; }
        public Visibility SignOutVisibility { get; set; }
        public Visibility SignInVisibility { get; set; }
        public Visibility ErrorVisibility { get; set; }
        public BitmapImage BackgroundImage { get; set; }

        public LicenseViewModel(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;

            // Images & Icons
            Logo = new BitmapImage(new Uri(AppBar.AssemblyPath + "/Resources/logo_white.png"));
            BackgroundImage = new BitmapImage(new Uri(AppBar.AssemblyPath + "/Resources/05.png"));

            // Get assembly settings for font
            var fontFamilies = Fonts.GetFontFamilies(new Uri(AppBar.AssemblyPath + "/Resources/"));
            // Throws if the Resources folder holds no font; when several exist only the first
            // family's base URI is used.
            var fontFamily = fontFamilies.First();
            var fontName = fontFamily.BaseUri + "#Password";
            PasswordFont = fontName;
            
            // set password textbox error message to be hidden by default
            ErrorVisibility = Visibility.Collapsed;

            // Check for signed in
            using (var db = new LiteDatabase(AppBar.LicDbConn))
            {
                var settingsCollection = db.GetCollection<Settings>();
                // Throws InvalidOperationException when the settings collection is empty.
                var settingsRecord = settingsCollection.FindAll().First();

                EmailBox = settingsRecord.Email;

                RequireSignIn = false;
                SignOutVisibility = Visibility.Visible;
                SignInVisibility = Visibility.Collapsed;
                // A null or empty token means signed out, so the sign-in panel is shown; no
                // notifications are raised since the view has not bound yet.
                if (settingsRecord.AuthToken.IsNullOrEmpty())
                {
                    RequireSignIn = true;
                    SignOutVisibility = Visibility.Collapsed;
                    SignInVisibility = Visibility.Visible;
                }
            }
        }

        public void OpenForgotPasswordLink()
        {
            const string url = "https://accounts.toolbar-vendor.example/accounts/password_reset/";
            // UseShellExecute hands the URL to the shell, which opens it in the default browser
            // instead of trying to run it as a program.
            var ps = new ProcessStartInfo(url)
            {
                UseShellExecute = true,
            };
            Process.Start(ps);
        }
        
        public void OpenRegistrationLink() {
            const string url = "https://accounts.toolbar-vendor.example/accounts/register/";
            var ps = new ProcessStartInfo(url)
            {
                UseShellExecute = true,
            };
            Process.Start(ps);
        }

        public void OnPasswordChanged(PasswordBox passwordBox)
        {
            PasswordValue = passwordBox.Password;
        }

        /// <summary>
        /// Action to remove an auth token.
        /// We are not any actual signing out on the server, this simply deletes the local auth token.
        /// </summary>
        public void SignOutButton()
        {
            using (var db = new LiteDatabase(AppBar.LicDbConn))
            {
                var settingsCollection = db.GetCollection<Settings>();
                var currentSettings = settingsCollection.FindAll().First();

                // Signed in defaults
                currentSettings.AuthToken = null;
                // The authorization flags are cleared together with the token so they never
                // outlive a sign-out.
                currentSettings.FindReplaceAuthorized = false;
                currentSettings.ProjectSetupAuthorized = false;

                settingsCollection.Update(currentSettings);
            }

            // make UI show the sign-in page
            SignOutVisibility = Visibility.Collapsed;
            SignInVisibility = Visibility.Visible;
            RequireSignIn = true;
            
            // clear the password box
            NotifyOfPropertyChange(() => PasswordBox);
           
            // update UI
            NotifyOfPropertyChange(() => RequireSignIn);
            NotifyOfPropertyChange(() => SignOutVisibility);
            NotifyOfPropertyChange(() => SignInVisibility);
        }

        public async Task HandleEnterPress(KeyEventArgs keyArgs)
        {
            // Only Return starts a sign-in; every other key is ignored.
            if (keyArgs.Key == Key.Return)
            {
                await SignInButton();
            }
        }
        
        public async Task SignInButton()
        {
            try
            {
                // The password is read once here, before any await, so the request uses the value
                // present at click time.
                var passwordValue = PasswordValue;

                // Serialized by member name, so the JSON keys are Diskserial, Email and Password.
                var loginDetails =
                    new
                    {
                        Diskserial = License.DeviceFingerprint,
                        Email = EmailBox,
                        Password = passwordValue
                    };

                // Serialize our concrete class into a JSON String
                var serializedLogin = JsonConvert.SerializeObject(loginDetails);

                // Send the POST "Login" request now ...
                var postData = new StringContent(serializedLogin, Encoding.UTF8, "application/json");

                AuthorizedCommands apiResponse;
                using (var client = new HttpClient())
                {
                    const string authUrl = "https://accounts.toolbar-vendor.example/clientauth/";
                    var content = await client.PostAsync(authUrl, postData);
                    
                    // A non-success status throws here, before anything is stored, and lands in
                    // the catch below.
                    content.EnsureSuccessStatusCode();
                    
                    var contentString = await content.Content.ReadAsStringAsync();
                    
                    apiResponse = JsonConvert.DeserializeObject<AuthorizedCommands>(contentString);
                }

                // Store the JWT auth data and other details
                using (var db = new LiteDatabase(AppBar.LicDbConn))
                {
                    var settingsCollection = db.GetCollection<Settings>();
                    var currentSettings = settingsCollection.FindAll().First();

                    // Email is saved too, so the constructor refills EmailBox on the next open.
                    currentSettings.AuthToken = apiResponse.AuthToken;
                    currentSettings.ProjectSetupAuthorized = apiResponse.ProjectSetup;
                    currentSettings.FindReplaceAuthorized = apiResponse.FindReplace;
                    currentSettings.Email = EmailBox;

                    settingsCollection.Update(currentSettings);
                }
                SignInVisibility = Visibility.Collapsed;
                SignOutVisibility = Visibility.Visible;
                
                RequireSignIn = false;

                // Hides any error left from an earlier failed attempt.
                ErrorVisibility = Visibility.Collapsed;
                
                NotifyOfPropertyChange(() => SignInVisibility);
                NotifyOfPropertyChange(() => SignOutVisibility);
                NotifyOfPropertyChange(() => RequireSignIn);
                NotifyOfPropertyChange(() => ErrorVisibility);
            }
            catch (Exception)
            {
                // Any failure, whether network, status, deserialization, a null response or a
                // missing settings record, shows the error and leaves the panels unchanged.
                ErrorVisibility = Visibility.Visible;
                NotifyOfPropertyChange(() => ErrorVisibility);
            }
            
        }
        
        public void CloseWindow()
        {
            // Publishes a plain string message, leaving the closing to whichever subscriber
            // handles "Close.License".
            _eventAggregator.PublishOnUIThreadAsync("Close.License");
        }

    }
}
