/*
 * Revit command that sets AppBar.RevitCaller to "Refactor", stores the active document and a new
 * ExternalEvent wrapping a FindReplaceEventHandler in static fields, switches the shell to the
 * refactor screen and activates the ShellView window in normal state.
 */
using System.Linq;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QuaraTro.EventHandlers;
using QuaraTro.UI.ViewModels;
using QuaraTro.UI.Views;


namespace QuaraTro.Commands
{
  [Transaction(TransactionMode.Manual)]
  public class RefactorNames : IExternalCommand
  {

    public static Document Doc;
    public static ExternalEvent ExternalEvent;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
      AppBar.RevitCaller = "Refactor";

      Doc = commandData.Application.ActiveUIDocument.Document;

      var handler = new FindReplaceEventHandler();
      // Each run replaces the previous static event, so later raises use the handler created here.
      ExternalEvent = ExternalEvent.Create(handler);

      var ctx = AppBar.UiApp.Bootstrapper.Container
        .GetInstance(null, "Shell") as ShellViewModel;

      ctx.OpenRefactorViewModel();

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
