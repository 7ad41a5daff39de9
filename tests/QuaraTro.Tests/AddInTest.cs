/*
 * Base class for add-in tests. Its constructor points AppBar's static database paths and usage-log
 * URL into a new temp folder, clears the static setup instance on both event handlers and creates
 * the Heartbeat table; Dispose deletes that folder. Because Insert and OnlyHeartbeat read AppBar's
 * paths, they work only after the constructor has run. The helpers build Revit documents with a
 * sheet and a placed floor plan, link them, and write ProjectSetupInstance records to LiteDB. A
 * test can then drive the code under test and check sheets, placed views and the single heartbeat
 * row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using LiteDB;
using QuaraTro.EventHandlers;
using QuaraTro.Helpers;
using QuaraTro.Models;
using ServiceStack.OrmLite;
using Xunit;

namespace QuaraTro.Tests
{
    // AppBar, the handlers and the commands keep static state, so these tests run one at a time.
    [CollectionDefinition("Static state", DisableParallelization = true)]
    public class StaticStateCollection
    {
    }

    // Each test gets its own databases in a fresh folder, and the usage log goes nowhere but this machine.
    public abstract class AddInTest : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each test instance gets its own
        /// folder name.
        /// </summary>
        readonly string _folder = Path.Combine(Path.GetTempPath(), "quaratro-tests-" + Guid.NewGuid().ToString("N"));

        protected AddInTest()
        {
            Directory.CreateDirectory(_folder);
            // These are static fields, so each test overwrites what the previous test set and sees
            // only files in its own folder.
            AppBar.DbConn = Path.Combine(_folder, "GaltaTo.db");
            AppBar.LicDbConn = Path.Combine(_folder, "License.db");
            AppBar.HeartbeatDbPath = Path.Combine(_folder, "Heartbeat.sqlite");
            // Port 9 is the standard discard port.
            AppBar.UsageLogUrl = "http://127.0.0.1:9/";
            // What OnStartup sets for Revit 2023.
            AppBar.RevitVersion = RevitVersionEnum.TwentyThree;
            // Both handlers keep this instance in static fields. Clearing them stops a setup left
            // by an earlier test from leaking into this one.
            ProjectSetupStartEventHandler.ProjectSetupInstance = null;
            CopyFromLinkedModelEventHandler.ProjectSetupInstance = null;
            // The table exists from the start, so OnlyHeartbeat's Select runs against an existing
            // table even if the code under test never created one.
            using (var db = AppBar.HeartbeatDbFactory.Open())
            {
                db.CreateTableIfNotExists<Heartbeat>();
            }
        }

        public void Dispose()
        {
            // The recursive delete removes both database files, the heartbeat file and anything
            // else the test wrote into the folder.
            Directory.Delete(_folder, true);
        }

        // A sheet with a title block and one floor plan placed on it.
        protected static ViewSheet AddSheet(Document doc, Level level, string number, string name, string planName)
        {
            // First throws if the document has no floor-plan view family type.
            var floorType = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .First(t => t.ViewFamily == ViewFamily.FloorPlan);
            var plan = ViewPlan.Create(doc, floorType.Id, level.Id);
            plan.Name = planName;
            plan.CropBoxActive = true;
            // A title block symbol named "A1" is reused if one exists, so a second call on the
            // same document does not add another symbol.
            var titleBlock = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .FirstOrDefault(s => s.Name == "A1") ?? new FamilySymbol(doc, "Titleblock A1", "A1", BuiltInCategory.OST_TitleBlocks);
            var sheet = ViewSheet.Create(doc, titleBlock.Id);
            sheet.SheetNumber = number;
            sheet.Name = name;
            Viewport.Create(doc, sheet.Id, plan.Id, new XYZ(1, 1, 0));
            return sheet;
        }

        /// <summary>
        /// Gives one level at elevation 0 and sheet A101 carrying one floor plan.
        /// </summary>
        protected static Document Project(string path, out ViewSheet sheet)
        {
            var doc = new Document(path);
            sheet = AddSheet(doc, Level.Create(doc, 0), "A101", "Architectural Plans", "Architectural Level 1");
            return doc;
        }

        protected static RevitLinkType Link(Document host, Document linked)
        {
            // One link instance is placed for the new type, and the type is returned for use in
            // assertions.
            var type = RevitLinkType.Create(host, linked);
            RevitLinkInstance.Create(host, type.Id);
            return type;
        }

        // Stored as MainScreenViewModel.BeginProjectSetup stores it: one entry per sheet and trade.
        protected static void StoreSetup(Document target, string sourcePath, IEnumerable<SelectableViewSheet> sheets,
            params TradeSetting[] trades)
        {
            // For example, 2 sheets and 3 trades give 6 entries. All three entries for a sheet
            // share one SourceViewSheet object. With no trades the list stays empty, but the
            // instance is still stored.
            var instance = NewInstance(target, sourcePath);
            foreach (var viewSheet in sheets)
            {
                var sourceViewSheet = new SourceViewSheet
                    { Name = viewSheet.Name, SheetNumber = viewSheet.SheetNumber, ElementId = viewSheet.ElementId };
                foreach (var t in trades)
                {
                    instance.ProjectSetupSheets.Add(new ProjectSetupSheet
                    {
                        TradeName = t.Name,
                        Abbreviation = t.Abbreviation,
                        FloorPlan = t.FloorPlan,
                        ReflectedCeilingPlan = t.ReflectedCeilingPlan,
                        StructuralPlan = t.StructuralPlan,
                        ReflectedCeilingPlanViewTemplate = t.ReflectedCeilingPlanViewTemplate,
                        StructuralPlanViewTemplate = t.StructuralPlanViewTemplate,
                        FloorPlanViewTemplate = t.FloorPlanViewTemplate,
                        HideReflectedCeilingPlanViewTitle = t.HideReflectedCeilingPlanViewTitle,
                        HideStructuralPlanViewTitle = t.HideStructuralPlanViewTitle,
                        HideFloorPlanViewTitle = t.HideFloorPlanViewTitle,
                        SourceViewSheet = sourceViewSheet,
                        SourceViewSheetElementId = viewSheet.ElementId
                    });
                }
            }

            Insert(instance);
        }

        // Stored as CopyFromLinkedViewModel.BeginProjectSetup stores it.
        protected static void StoreCopy(Document target, Document source, IEnumerable<SelectableViewSheet> sheets)
        {
            // Entries carry only the source sheet and no trade settings; CopyFromLinkedModel marks
            // the record as a copy.
            var instance = NewInstance(target, source.PathName);
            instance.CopyFromLinkedModel = true;
            foreach (var viewSheet in sheets)
            {
                instance.ProjectSetupSheets.Add(new ProjectSetupSheet
                {
                    SourceViewSheet = new SourceViewSheet
                        { Name = viewSheet.Name, SheetNumber = viewSheet.SheetNumber, ElementId = viewSheet.ElementId },
                    SourceViewSheetElementId = viewSheet.ElementId
                });
            }

            Insert(instance);
        }

        static ProjectSetupInstance NewInstance(Document target, string sourcePath)
        {
            // Link types are read from the target when the record is built, so links must be
            // created before storing for them to appear in the record.
            var instance = new ProjectSetupInstance
            {
                SourceRevitFile = sourcePath,
                TargetRevitFile = target.PathName,
                LoadedRevitLinkTypes = RevitHelpers.GetLoadedRevitLinkTypes(target),
                LinkedModelIsTranslated = false,
                ProjectSetupSheets = new List<ProjectSetupSheet>()
            };
            // The hash input is the source path followed directly by the target path, with no
            // separator.
            instance.ProjectFingerprint = Hashing.GetHash(instance.SourceRevitFile + instance.TargetRevitFile);
            return instance;
        }

        protected static void Insert(ProjectSetupInstance instance)
        {
            // The database is opened and disposed on each call, so it is closed again before the
            // code under test opens the same file.
            using (var db = new LiteDatabase(AppBar.DbConn))
            {
                db.GetCollection<ProjectSetupInstance>().Insert(instance);
            }
        }

        protected static Heartbeat OnlyHeartbeat()
        {
            using (var db = AppBar.HeartbeatDbFactory.Open())
            {
                // Single throws unless exactly one row exists, so zero or several heartbeats fail
                // the test.
                return db.Select<Heartbeat>().Single();
            }
        }

        protected static List<ViewSheet> Sheets(Document doc) =>
            new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().ToList();

        /// <summary>
        /// Throws when no sheet, or more than one, has this number.
        /// </summary>
        protected static ViewSheet Sheet(Document doc, string number) => Sheets(doc).Single(s => s.SheetNumber == number);

        /// <summary>
        /// Ordering by ViewType gives a fixed order to compare against, whatever order the views
        /// were placed in.
        /// </summary>
        protected static List<View> PlacedViews(ViewSheet sheet) =>
            sheet.GetAllPlacedViews().Select(id => (View)sheet.Document.GetElement(id)).OrderBy(v => v.ViewType).ToList();
    }
}
