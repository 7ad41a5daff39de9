/*
 * Revit command that stores the active document and a new ExternalEvent wrapping a
 * ProjectSetupStartEventHandler in static fields, sets AppBar.RevitCaller, switches the shell to
 * the main screen and activates the ShellView window.
 */
using System.Linq;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QuaraTro.EventHandlers;
using QuaraTro.UI.ViewModels;
using QuaraTro.UI.Views;
using System.Threading;

namespace QuaraTro.Commands
{
  [Transaction(TransactionMode.Manual)]
  public class ProjectSetup : IExternalCommand
  {

    /// <summary>
    /// Public static, so other code can reach this document and event after Execute returns; each
    /// run overwrites both.
    /// </summary>
    public static Document Doc;
    public static ExternalEvent ExternalEvent;

    public static Thread UiThread;

    public Result Execute(ExternalCommandData revit, ref string message, ElementSet elements)
    {

      Doc = revit.Application.ActiveUIDocument.Document;

      AppBar.RevitCaller = "ProjectSetup";

      var handler = new ProjectSetupStartEventHandler();

      // The event is created here, during a Revit API call; raising it later has Revit run the
      // handler in its API context.
      ExternalEvent = ExternalEvent.Create(handler);

      var ctx = AppBar.UiApp.Bootstrapper.Container.GetInstance(null, "Shell") as ShellViewModel;

      ctx.OpenMainScreenViewModel();

      if (!ctx.IsActive)
      {
        AppBar.UiApp.Bootstrapper.OpenMainWindow();
      }

      var mainWindow = AppBar.UiApp.Windows.OfType<ShellView>().First();
      mainWindow.WindowState = WindowState.Normal;
      mainWindow.Activate();

      return Result.Succeeded;

    }
  }
}
