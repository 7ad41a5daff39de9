// Does Revit's part for the add-in, as Revit would from the manifest, and no more.
using System;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

var doc = new Document("/tmp/Example Project.rvt");

// The manifest names the assembly and the class; Revit creates the class by that name.
var addIn = Assembly.Load("QuaraTro");
var application = (IExternalApplication)addIn.CreateInstance("QuaraTro.AppBar");
var controlledApplication = new UIControlledApplication("2023");
Console.WriteLine($"OnStartup: {application.OnStartup(controlledApplication)}");

var uiApplication = new UIApplication(new UIDocument(doc));
foreach (var panel in controlledApplication.GetRibbonPanels())
{
    Console.WriteLine($"Panel: {panel.Name}");
    foreach (var button in panel.GetItems().OfType<PushButton>())
    {
        var availability = (IExternalCommandAvailability)addIn.CreateInstance(button.AvailabilityClassName);
        var available = availability.IsCommandAvailable(uiApplication, null);
        Console.WriteLine($"  {button.Name} \"{button.ItemText}\" command {button.ClassName}, " +
                          $"availability {button.AvailabilityClassName}: {(available ? "available" : "not available")}");
    }
}
