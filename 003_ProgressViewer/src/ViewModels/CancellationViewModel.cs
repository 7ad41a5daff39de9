/*
 * Backs a static screen. The constructor loads the logo and background images from the Resources
 * folder beside the running assembly, and CloseWindow ends the whole process with exit code 0
 * rather than closing only this screen.
 */
using Caliburn.Micro;
using ProgressViewer.Models;
using ServiceStack.Data;
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Imaging;

namespace ProgressViewer.ViewModels
{
    public class CancellationViewModel : Screen
    {
        IEventAggregator _eventAggregator;
        public BitmapImage Logo { get; set; }
        public BitmapImage BackgroundImage { get; set; }
        public string AssemblyPath { get; set; }

        public CancellationViewModel(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;

            // The folder comes from the assembly's file location, so both images must sit in a
            // Resources folder next to the executable.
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
