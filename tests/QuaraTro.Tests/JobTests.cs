/*
 * Runs each job end to end through the add-in's entry points: AppBar startup, the external event
 * handlers and one external command, each on a Document built in memory by AddInTest helpers. Most
 * tests first seed the inputs a job reads, such as saved setup or copy choices through StoreSetup
 * and StoreCopy or AppBar's static refactor stack. They then run the handler and read the
 * resulting sheets, views, levels, links and heartbeat row back. The class shares the "Static
 * state" xUnit collection with RuleTests, so their tests never run in parallel over AppBar's
 * statics and databases.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using LiteDB;
using QuaraTro.Commands;
using QuaraTro.EventHandlers;
using QuaraTro.Helpers;
using QuaraTro.Models;
using ServiceStack.OrmLite;
using Xunit;

namespace QuaraTro.Tests
{
    // Each job as Revit runs it: the add-in starts, and the handlers and commands run on a document.
    [Collection("Static state")]
    public class JobTests : AddInTest
    {
        [Fact]
        public void StartAddsTheFiveButtonsAndAStoreThatGrantsNothing()
        {
            // Records which of the folder and its two database files are missing before startup,
            // so the finally block deletes only what startup created and leaves existing data
            // alone.
            var dataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GaltaTo");
            var made = new[] { dataPath, Path.Combine(dataPath, "License.db"), Path.Combine(dataPath, "Heartbeat.sqlite") }
                .Where(p => !File.Exists(p) && !Directory.Exists(p)).ToList();
            var application = new UIControlledApplication("2023");
            try
            {
                Assert.Equal(Result.Succeeded, new AppBar().OnStartup(application));

                // Single fails unless startup made exactly one ribbon panel, and only push buttons
                // are compared, in the order they were added.
                var buttons = application.GetRibbonPanels().Single().GetItems().OfType<PushButton>()
                    .Select(b => (b.Name, b.ClassName, b.AvailabilityClassName));
                // CopyFromLinkedModel reuses ProjectSetupAvailability, so the same check enables
                // both buttons.
                Assert.Equal(new[]
                {
                    ("License", typeof(Commands.License).FullName, typeof(LicenseButtonAvailability).FullName),
                    ("ProjectSetup", typeof(ProjectSetup).FullName, typeof(ProjectSetupAvailability).FullName),
                    ("CopyFromLinkedModel", typeof(CopyFromLinkedModel).FullName, typeof(ProjectSetupAvailability).FullName),
                    ("RefactorNames", typeof(RefactorNames).FullName, typeof(RefactorNamesAvailability).FullName),
                    ("ImportTitleblocks", typeof(ImportTitleblocks).FullName, typeof(ImportTitleblocksButtonAvailability).FullName)
                }, buttons);
                using (var db = new LiteDatabase(AppBar.LicDbConn))
                {
                    // First throws if startup inserted no Settings record; the record it does
                    // insert must deny both paid features.
                    var settings = db.GetCollection<Settings>("Settings").FindAll().First();
                    Assert.False(settings.ProjectSetupAuthorized);
                    Assert.False(settings.FindReplaceAuthorized);
                }

                // The handlers write their progress into this table.
                using (var db = AppBar.HeartbeatDbFactory.Open())
                {
                    // Startup itself writes no progress rows.
                    Assert.Empty(db.Select<Heartbeat>());
                }
            }
            finally
            {
                // Reversing the list deletes the two files before the folder, which was added
                // first; the recursive delete also removes anything else startup left inside.
                foreach (var path in made.AsEnumerable().Reverse())
                {
                    if (Directory.Exists(path))
                        Directory.Delete(path, true);
                    else
                        File.Delete(path);
                }
            }
        }

        [Fact]
        public void ProjectSetupMakesASheetPerTradeWithTheTradesPlans()
        {
            var doc = Project("/tmp/quaratro-tests/Office.rvt", out var sheet);
            // The expected Mechanical descriptions read "Mechanical First Floor", showing the
            // leading word of this description replaced by the trade name.
            PlacedViews(sheet).Single().get_Parameter(BuiltInParameter.VIEW_DESCRIPTION).Set("Architectural First Floor");
            // The link is present so the test can confirm the handler leaves it loaded afterwards.
            var link = Link(doc, new Document("/tmp/quaratro-tests/Site.rvt"));
            // Mechanical asks for floor and ceiling plans, Power only for floor plans; their
            // abbreviations replace the source's leading letter in the sheet number, so A101
            // becomes M101 and EP101.
            StoreSetup(doc, doc.PathName, RevitHelpers.GetSelectableViewSheets(doc),
                new TradeSetting { Name = "Mechanical", Abbreviation = "M", FloorPlan = true, ReflectedCeilingPlan = true },
                new TradeSetting { Name = "Power", Abbreviation = "EP", FloorPlan = true });

            new ProjectSetupStartEventHandler().Execute(new UIApplication(new UIDocument(doc)));

            var mechanical = Sheet(doc, "M101");
            Assert.Equal("Mechanical Plans", mechanical.Name);
            // Both Mechanical views share one name and differ only by view type, with the floor
            // plan placed before the ceiling plan.
            Assert.Equal(new[]
                {
                    (ViewType.FloorPlan, "Mechanical Level 1", "Mechanical First Floor"),
                    (ViewType.CeilingPlan, "Mechanical Level 1", "Mechanical First Floor")
                },
                PlacedViews(mechanical).Select(v => (v.ViewType, v.Name, v.get_Parameter(BuiltInParameter.VIEW_DESCRIPTION).AsString())));
            var power = Sheet(doc, "EP101");
            Assert.Equal("Power Plans", power.Name);
            Assert.Equal(new[] { (ViewType.FloorPlan, "Power Level 1") }, PlacedViews(power).Select(v => (v.ViewType, v.Name)));
            Assert.True(RevitLinkType.IsLoaded(doc, link.Id));
            var heartbeat = OnlyHeartbeat();
            // The handler's progress row must finish at 100 percent and be marked completed.
            Assert.Equal(100, heartbeat.PercentComplete);
            Assert.True(heartbeat.Completed);
        }

        [Fact]
        public void CopyFromLinkedModelCopiesTheSheetsLevelsAndPlans()
        {
            var source = new Document("/tmp/quaratro-tests/Architect.rvt");
            // The two source sheets sit on levels at elevations 0 and 12, with plans named
            // "Ground" and "Level 2".
            AddSheet(source, Level.Create(source, 0), "A201", "Ground Floor", "Ground");
            AddSheet(source, Level.Create(source, 12), "A202", "First Floor", "Level 2");
            var target = new Document("/tmp/quaratro-tests/Engineer.rvt");
            // The target already has a level at elevation 0, so the Ground plan lands on it and
            // only the 12 level is added, giving exactly two levels (checked below).
            Level.Create(target, 0);
            var taken = ViewSheet.Create(target, new FamilySymbol(target, "Engineer Sheet", "E1", BuiltInCategory.OST_TitleBlocks).Id);
            // Because the target already uses A201, the copied A201 arrives as ZA201 while A202
            // keeps its number.
            taken.SheetNumber = "A201";
            // The target's own title block family has a type of the same name as the source's.
            new FamilySymbol(target, "Engineer Sheet", "A1", BuiltInCategory.OST_TitleBlocks);
            var link = Link(target, source);
            StoreCopy(target, source, RevitHelpers.GetSelectableViewSheets(source));

            new CopyFromLinkedModelEventHandler().Execute(new UIApplication(new UIDocument(target)));

            var ground = Sheet(target, "ZA201");
            Assert.Equal("Ground Floor", ground.Name);
            Assert.Equal(new[] { ("Ground", "Level 1") }, PlacedViews(ground).Select(v => (v.Name, ((ViewPlan)v).GenLevel.Name)));
            var first = Sheet(target, "A202");
            Assert.Equal("First Floor", first.Name);
            Assert.Equal(new[] { ("Level 2", "Level 2") }, PlacedViews(first).Select(v => (v.Name, ((ViewPlan)v).GenLevel.Name)));
            // Single also requires exactly one title block instance on each copied sheet.
            Assert.All(new[] { ground, first }, s => Assert.Equal("Titleblock A1", new FilteredElementCollector(target).OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>().Single(i => i.OwnerViewId == s.Id).Symbol.Family.Name));
            Assert.Equal(new[] { ("Level 1", 0.0), ("Level 2", 12.0) },
                new FilteredElementCollector(target).OfClass(typeof(Level)).Cast<Level>().Select(l => (l.Name, l.Elevation)));
            Assert.True(RevitLinkType.IsLoaded(target, link.Id));
            Assert.True(OnlyHeartbeat().Completed);
        }

        [Fact]
        public void RefactorRenamesSheetsAndViewsThenReportsCompletion()
        {
            var doc = Project("/tmp/quaratro-tests/Office.rvt", out var sheet);
            var plan = PlacedViews(sheet).Single();
            var completed = false;
            // The handler must call this callback when done, which sets the flag checked at the
            // end.
            AppBar.RefactorComplete = () => completed = true;
            // Events are matched by integer element id and a Type string; two change the same
            // sheet and one renames its placed view.
            AppBar.RefactorStack = new List<RefactorEvent>
            {
                new RefactorEvent { ElementId = sheet.Id.IntegerValue, Type = "Sheet Name", OldValue = sheet.Name, NewValue = "Floor Plans" },
                new RefactorEvent { ElementId = sheet.Id.IntegerValue, Type = "Sheet Number", OldValue = "A101", NewValue = "A100" },
                new RefactorEvent { ElementId = plan.Id.IntegerValue, Type = "View Name", OldValue = plan.Name, NewValue = "Level 1" }
            };

            new FindReplaceEventHandler().Execute(new UIApplication(new UIDocument(doc)));

            Assert.Equal("Floor Plans", sheet.Name);
            Assert.Equal("A100", sheet.SheetNumber);
            Assert.Equal("Level 1", plan.Name);
            Assert.True(completed);
        }

        [Fact]
        public void ImportTitleblocksCopiesTheTitleBlocksOfEachLoadedLink()
        {
            // Renames each linked project's only family after the link, so every imported title
            // block can be traced to its source.
            Document LinkedProject(string name)
            {
                var linked = Project($"/tmp/quaratro-tests/{name}.rvt", out _);
                new FilteredElementCollector(linked).OfClass(typeof(Family)).Single().Name = name + " Titleblock";
                return linked;
            }

            var doc = new Document("/tmp/quaratro-tests/Engineer.rvt");
            Link(doc, LinkedProject("Architect"));
            // The unloaded "Old" link is absent from the expected result, so only loaded links are
            // read.
            Link(doc, LinkedProject("Old")).Unload(null);
            Link(doc, LinkedProject("Interior"));
            var message = "";

            var result = new ImportTitleblocks().Execute(new ExternalCommandData(new UIApplication(new UIDocument(doc))), ref message, null);

            Assert.Equal(Result.Succeeded, result);
            // Title block types appear in the order their links were added.
            Assert.Equal(new[] { ("Architect Titleblock", "A1"), ("Interior Titleblock", "A1") }, new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol))
                .OfCategory(BuiltInCategory.OST_TitleBlocks).Cast<FamilySymbol>().Select(s => (s.Family.Name, s.Name)));
        }
    }
}
