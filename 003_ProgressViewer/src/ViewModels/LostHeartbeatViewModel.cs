/*
 * Backs a screen with the same two images as the other static screens, read from the Resources
 * folder beside the executable. Its close action ends the whole process at once with exit code 0.
 */
using Caliburn.Micro;
using System;
using System.Reflection;
using System.Windows.Media.Imaging;
using System.Windows;
using System.IO;

namespace ProgressViewer.ViewModels
{
    public class LostHeartbeatViewModel : Screen
    {
        IEventAggregator _eventAggregator;
        public BitmapImage BackgroundImage { get; set; }
        public BitmapImage Logo { get; set; }
        public string AssemblyPath { get; set; }

        public LostHeartbeatViewModel(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;

            // An absolute file path is built, so new Uri yields a file URI for each image.
            AssemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            Logo = new BitmapImage(new Uri(AssemblyPath + $"/Resources/logo_white.png"));
            BackgroundImage = new BitmapImage(new Uri(AssemblyPath + $"/Resources/05.png"));
        }

        public void CloseWindow()
        {
            System.Environment.Exit(0);
        }
    }
}
