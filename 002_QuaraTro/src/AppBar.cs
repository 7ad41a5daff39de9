using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.UI;
using LiteDB;
using QuaraTro.Commands;
using QuaraTro.Models;
using QuaraTro.UI;
using ServiceStack.Data;
using ServiceStack.OrmLite;

namespace QuaraTro
{
  /// <summary>
  /// The add-in's entry point, named by the manifest. Holds the paths and the state the commands,
  /// handlers and screens share.
  /// </summary>
  public class AppBar : IExternalApplication
  {
    private static App _uiApp;

    public static string AssemblyPath;
    public static string DbConn;
    public static string LicDbConn;
    public static string HeartbeatDbPath;
    public static string ProgressViewerPath;
    public static string UsageLogUrl = "https://accounts.toolbar-vendor.example/usagelog/";
    public static string RevitCaller;
    public static RevitVersionEnum RevitVersion;
    public static List<RefactorEvent> RefactorStack = new List<RefactorEvent>();
    public static Func<bool> RefactorComplete;
    public static bool RefactorSheetNumberOn = true;
    public static bool RefactorSheetNameOn = true;
    public static bool RefactorViewNameOn = true;
    public static bool RefactorIgnoreCase;
    public static bool WindowClosed;

    public static IDbConnectionFactory HeartbeatDbFactory =>
      new OrmLiteConnectionFactory(HeartbeatDbPath, SqliteDialect.Provider);

    /// <summary>
    /// Made on first use by a command, so starting the add-in creates no WPF object.
    /// </summary>
    public static App UiApp => _uiApp ?? (_uiApp = new App());

    public Result OnStartup(UIControlledApplication application)
    {
      var assemblyLocation = Assembly.GetExecutingAssembly().Location;
      AssemblyPath = Path.GetDirectoryName(assemblyLocation);
      ProgressViewerPath = Path.Combine(AssemblyPath, "ProgressViewer", "ProgressViewer.exe");

      // The heartbeat path goes to the progress viewer as a quoted argument.
      var dataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GaltaTo");
      Directory.CreateDirectory(dataPath);
      DbConn = Path.Combine(dataPath, "GaltaTo.db");
      LicDbConn = Path.Combine(dataPath, "License.db");
      HeartbeatDbPath = Path.Combine(dataPath, "Heartbeat.sqlite");

      using (var db = new LiteDatabase(LicDbConn))
      {
        var settings = db.GetCollection<Settings>("Settings");
        if (!settings.FindAll().Any())
        {
          settings.Insert(new Settings());
        }
      }

      using (var db = HeartbeatDbFactory.Open())
      {
        db.CreateTableIfNotExists<Heartbeat>();
      }

      // "2019" is Nineteen (0), and each later year is one more.
      RevitVersion = (RevitVersionEnum)(int.Parse(application.ControlledApplication.VersionNumber) - 2019);

      var panel = application.CreateRibbonPanel("GaltaTo");
      AddButton(panel, assemblyLocation, "License", "License",
        typeof(License), typeof(LicenseButtonAvailability));
      AddButton(panel, assemblyLocation, "ProjectSetup", "Project Setup",
        typeof(ProjectSetup), typeof(ProjectSetupAvailability));
      AddButton(panel, assemblyLocation, "CopyFromLinkedModel", "Copy From Linked Model",
        typeof(CopyFromLinkedModel), typeof(ProjectSetupAvailability));
      AddButton(panel, assemblyLocation, "RefactorNames", "Refactor Names",
        typeof(RefactorNames), typeof(RefactorNamesAvailability));
      AddButton(panel, assemblyLocation, "ImportTitleblocks", "Import Titleblocks",
        typeof(ImportTitleblocks), typeof(ImportTitleblocksButtonAvailability));

      return Result.Succeeded;
    }

    public Result OnShutdown(UIControlledApplication application)
    {
      return Result.Succeeded;
    }

    private static void AddButton(RibbonPanel panel, string assemblyLocation, string name, string text,
      Type command, Type availability)
    {
      panel.AddItem(new PushButtonData(name, text, assemblyLocation, command.FullName)
      {
        AvailabilityClassName = availability.FullName
      });
    }
  }
}
