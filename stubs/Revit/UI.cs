// Stand-in for the Revit API (host program): the UI side (RevitAPIUI) and the application services.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public class ControlledApplication
    {
        internal ControlledApplication(string versionNumber)
        {
            VersionNumber = versionNumber;
        }

        public string VersionNumber { get; }
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result
    {
        /// <summary>
        /// Only Succeeded exists in this stub; Revit's Result also has Failed and Cancelled.
        /// </summary>
        Succeeded = 0
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public class ExternalEvent
    {
        private ExternalEvent() { }

        /// <summary>
        /// The handler is not kept by this stub, so nothing here can ever run it.
        /// </summary>
        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent();

        // Stand-in: there is no Revit idle loop to run the handler; a host or a test calls the
        // handler's Execute itself.
        public void Raise()
        {
        }
    }

    // Stand-in: Revit shows a modal dialog; here its title and text go to the console.
    public class TaskDialog
    {
        public static void Show(string title, string mainInstruction)
        {
            Console.WriteLine($"{title}: {mainInstruction}");
        }
    }

    public class UIApplication
    {
        // Stand-in constructor: the running Revit with this document active, or none (null).
        public UIApplication(UIDocument activeUIDocument)
        {
            ActiveUIDocument = activeUIDocument;
        }

        public UIDocument ActiveUIDocument { get; }
    }

    public class UIDocument
    {
        public UIDocument(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
        public View ActiveView { get; set; }
    }

    public class ExternalCommandData
    {
        // Stand-in constructor: Revit makes this object when it runs a command.
        public ExternalCommandData(UIApplication application)
        {
            Application = application;
        }

        public UIApplication Application { get; }
    }

    public class UIControlledApplication
    {
        private readonly List<RibbonPanel> _panels = new List<RibbonPanel>();

        // Stand-in constructor: Revit makes this object when it starts the add-ins.
        public UIControlledApplication(string versionNumber)
        {
            ControlledApplication = new ControlledApplication(versionNumber);
        }

        public ControlledApplication ControlledApplication { get; }

        // Panels go on the Add-Ins tab.
        public RibbonPanel CreateRibbonPanel(string panelName)
        {
            // A second panel with the same name is simply added in this stub, whereas Revit throws
            // an ArgumentException when the name is already in use.
            var panel = new RibbonPanel(panelName);
            _panels.Add(panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels() => _panels.ToList();
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new List<RibbonItem>();

        internal RibbonPanel(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            if (_items.Any(i => i.Name == itemData.Name))
                throw new Exceptions.ArgumentException($"The panel already has an item named \"{itemData.Name}\".");
            // Item data that is not PushButtonData fails this cast with an InvalidCastException,
            // whereas Revit's AddItem also accepts other button kinds.
            var data = (PushButtonData)itemData;
            var button = new PushButton(data.Name, data.ClassName)
            {
                ItemText = data.Text,
                AvailabilityClassName = data.AvailabilityClassName
            };
            _items.Add(button);
            return button;
        }

        public IList<RibbonItem> GetItems() => _items.ToList();
    }

    public abstract class RibbonItemData
    {
        internal RibbonItemData(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public abstract class ButtonData : RibbonItemData
    {
        internal ButtonData(string name, string text) : base(name)
        {
            Text = text;
        }

        public string Text { get; set; }
    }

    public class PushButtonData : ButtonData
    {
        /// <summary>
        /// The assembly name is dropped in this stub; Revit keeps it in the AssemblyName property
        /// and loads the command class from that assembly.
        /// </summary>
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            ClassName = className;
        }

        public string ClassName { get; set; }
        public string AvailabilityClassName { get; set; }
    }

    public class RibbonItem
    {
        internal RibbonItem(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public string ItemText { get; set; }
    }

    public class RibbonButton : RibbonItem
    {
        internal RibbonButton(string name) : base(name) { }
    }

    public class PushButton : RibbonButton
    {
        internal PushButton(string name, string className) : base(name)
        {
            ClassName = className;
        }

        public string ClassName { get; }
        public string AvailabilityClassName { get; set; }
    }

    public class DockablePaneId
    {
        /// <summary>
        /// The guid is dropped in this stub, so two ids with the same guid are not equal, unlike
        /// Revit, which keeps the guid on the id.
        /// </summary>
        public DockablePaneId(Guid guid)
        {
        }
    }

    public class DockablePanes
    {
        public class BuiltInDockablePanes
        {
            public static DockablePaneId ProjectBrowser { get; } = new DockablePaneId(new Guid("b8a4b3e6-7d8f-4d2e-9c41-5a0f3e2b6c11"));
        }
    }

    public class DockablePane
    {
        public DockablePane(DockablePaneId id)
        {
        }

        // Stand-in: there is no Revit window whose pane could show.
        public void Show()
        {
        }
    }
}
