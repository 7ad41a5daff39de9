/*
 * Opens the copy-from-linked-model screen in the add-in's main window and creates the external
 * event that later does the work inside Revit. The active document and that event are kept in
 * public static fields, and AppBar.RevitCaller records which command opened the window.
 */
using System.IO;
using System.Linq;
using QuaraTro.UI.Views;
using QuaraTro.UI.ViewModels;
using QuaraTro.Helpers;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;

using QuaraTro.EventHandlers;
using QuaraTro.Models;
using Caliburn.Micro;



namespace QuaraTro.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class CopyFromLinkedModel : IExternalCommand
    {



        public static Document Doc;
        public static ExternalEvent ExternalEvent;

        public Result Execute(ExternalCommandData revit, ref string message, ElementSet elements)
        {
           Doc = revit.Application.ActiveUIDocument.Document;

            AppBar.RevitCaller = "CopyFromLinkedModel";
            var handler = new CopyFromLinkedModelEventHandler();
            ExternalEvent = ExternalEvent.Create(handler);

            // Requires the container to hold a ShellViewModel under "Shell". The main window is
            // opened only if that view model is not already active, and then the first ShellView
            // is restored and focused.
            var vm = AppBar.UiApp.Bootstrapper.Container.GetInstance(null, "Shell") as ShellViewModel;
            vm.OpenCopyFromLinkedModelViewModel();

            if (!vm.IsActive)
            {
                AppBar.UiApp.Bootstrapper.OpenMainWindow();
            }

            var win = AppBar.UiApp.Windows.OfType<ShellView>().First();
            win.WindowState = System.Windows.WindowState.Normal;
            win.Activate();



            return Result.Succeeded;
        }
    }
}
