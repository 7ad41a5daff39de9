/*
 * Revit command that marks "License" in AppBar.RevitCaller, gets the "Shell" view model from the
 * container, switches it to the license screen, and brings the first ShellView window forward in
 * normal state.
 */
using System.Linq;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QuaraTro.UI.ViewModels;
using QuaraTro.UI.Views;


namespace QuaraTro.Commands
{
  [Transaction(TransactionMode.Manual)]
  public class License : IExternalCommand
  {
    public Result Execute(ExternalCommandData revit, ref string message, ElementSet elements)
    {
      AppBar.RevitCaller = "License";

      var ctx = AppBar.UiApp.Bootstrapper.Container.GetInstance(null, "Shell") as ShellViewModel;
      // If the container yields no ShellViewModel, the main window is opened and the lookup
      // repeated before the view model is used.
      if (ctx == null)
      {
        AppBar.UiApp.Bootstrapper.OpenMainWindow();
        ctx = AppBar.UiApp.Bootstrapper.Container.GetInstance(null, "Shell") as ShellViewModel;

      }
      ctx.OpenLicenseViewModel();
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
