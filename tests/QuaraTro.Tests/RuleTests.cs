/*
 * Checks the rules the jobs rest on: when commands are available given an open document, the
 * stored licence and the active view, and how the setup and copy handlers fail on a sheet the
 * source lacks. It also covers how a refactor treats a clashing sheet number, how setup plan
 * records follow trade flags and view names, the template match percentage, and how a trade's
 * structural flag excludes floor and ceiling plans. Several tests write licence or setup data to
 * the shared databases before calling the code that reads it back, so the order of steps within
 * each test matters.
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
using QuaraTro.Models;
using ServiceStack.OrmLite;
using Xunit;

namespace QuaraTro.Tests
{
    // The rules and error paths the jobs rest on.
    [Collection("Static state")]
    public class RuleTests : AddInTest
    {
        [Fact]
        public void CommandsNeedADocumentAndThePaidLicence()
        {
            var doc = Project("/tmp/quaratro-tests/Office.rvt", out var sheet);
            var plan = PlacedViews(sheet).Single();
            var uiDocument = new UIDocument(doc) { ActiveView = plan };
            var withDocument = new UIApplication(uiDocument);
            var noDocument = new UIApplication(null);
            // Called through the interface, as Revit calls them.
            IExternalCommandAvailability setup = new ProjectSetupAvailability();
            IExternalCommandAvailability refactor = new RefactorNamesAvailability();
            IExternalCommandAvailability toggle = new ToggleViewPlanTypeButtonAvailability();
            IExternalCommandAvailability license = new LicenseButtonAvailability();

            // No Settings record exists yet, so setup stays off even with a document open.
            Assert.False(setup.IsCommandAvailable(withDocument, null));
            // The licence button stays on even when no document is open.
            Assert.True(license.IsCommandAvailable(noDocument, null));

            var settings = new Settings { FindReplaceAuthorized = true };
            using (var db = new LiteDatabase(AppBar.LicDbConn))
            {
                db.GetCollection<Settings>("Settings").Insert(settings);
            }

            // FindReplaceAuthorized alone does not enable refactoring; it turns on only after
            // ProjectSetupAuthorized is also set.
            Assert.False(refactor.IsCommandAvailable(withDocument, null));

            settings.ProjectSetupAuthorized = true;
            using (var db = new LiteDatabase(AppBar.LicDbConn))
            {
                db.GetCollection<Settings>("Settings").Update(settings);
            }

            Assert.True(setup.IsCommandAvailable(withDocument, null));
            Assert.True(refactor.IsCommandAvailable(withDocument, null));
            // A licence without an open document still keeps setup off.
            Assert.False(setup.IsCommandAvailable(noDocument, null));
            Assert.True(toggle.IsCommandAvailable(withDocument, null));
            // The plan is the active view, so this "__RC" suffix alone turns the toggle command
            // off.
            plan.Name = "Architectural Level 1__RC";
            Assert.False(toggle.IsCommandAvailable(withDocument, null));
        }

        [Fact]
        public void SetupAndCopyStopOnASheetTheSourceLacksSayWhyAndLeaveTheLinksLoaded()
        {
            var doc = Project("/tmp/quaratro-tests/Office.rvt", out _);
            var site = new Document("/tmp/quaratro-tests/Site.rvt");
            var link = Link(doc, site);
            // No sheet in the project has this number or id, so both handlers fail on a LINQ
            // lookup with no match.
            var gone = new[] { new SelectableViewSheet { Name = "Gone", SheetNumber = "A999", ElementId = 1 } };
            // The stand-in's task dialog writes to the console.
            var shown = new StringWriter();
            var console = Console.Out;
            // The real console is restored in finally, so later tests still write to it even if a
            // handler throws.
            Console.SetOut(shown);
            try
            {
                StoreSetup(doc, doc.PathName, gone, new TradeSetting { Name = "Mechanical", Abbreviation = "M", FloorPlan = true });
                new ProjectSetupStartEventHandler().Execute(new UIApplication(new UIDocument(doc)));
                StoreCopy(doc, site, gone);
                new CopyFromLinkedModelEventHandler().Execute(new UIApplication(new UIDocument(doc)));
            }
            finally
            {
                Console.SetOut(console);
            }

            // Each failure shows one line: the job's title, then the exception message.
            Assert.Equal(new[] { "Run Project Setup: Sequence contains no matching element", "Copy From Linked Model: Sequence contains no matching element" },
                shown.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
            using (var db = AppBar.HeartbeatDbFactory.Open())
            {
                // One row per run, and neither is marked completed after a failure.
                Assert.Equal(new[] { false, false }, db.Select<Heartbeat>().Select(h => h.Completed));
            }

            Assert.True(RevitLinkType.IsLoaded(doc, link.Id));
            // Only the project's original sheet remains, so the failed setup added no sheets.
            Assert.Single(Sheets(doc));
        }

        [Fact]
        public void RefactorSkipsASheetNumberAlreadyTakenAndAppliesTheRest()
        {
            var doc = Project("/tmp/quaratro-tests/Office.rvt", out var first);
            var second = AddSheet(doc, Level.Create(doc, 12), "A102", "Upper Plans", "Level 2");
            // The callback only has to return; this test checks numbers, not completion.
            AppBar.RefactorComplete = () => true;
            AppBar.RefactorStack = new List<RefactorEvent>
            {
                new RefactorEvent { ElementId = first.Id.IntegerValue, Type = "Sheet Number", OldValue = "A101", NewValue = "A102" },
                new RefactorEvent { ElementId = second.Id.IntegerValue, Type = "Sheet Number", OldValue = "A102", NewValue = "A103" }
            };

            new FindReplaceEventHandler().Execute(new UIApplication(new UIDocument(doc)));

            Assert.Equal("A101", first.SheetNumber);
            Assert.Equal("A103", second.SheetNumber);
        }

        [Fact]
        public void SetupPlansFollowTheTradeAndTheViewName()
        {
            // Gives each sheet one source plan with detail number 3, so shifted detail numbers
            // stand out.
            ProjectSetupSheet SheetWith(string viewName, ProjectSetupSheet sheet)
            {
                sheet.SourceViewSheet = new SourceViewSheet
                    { SourceViewPlans = new List<SourceViewPlan> { new SourceViewPlan { Name = viewName, DetailNumber = "3" } } };
                return sheet;
            }

            var instance = new ProjectSetupInstance
            {
                AreaPlanViewFamilyTypeId = 1, FloorPlanViewFamilyTypeId = 2, ReflectedCeilingPlanViewFamilyTypeId = 3,
                StructuralPlanViewFamilyTypeId = 4,
                ProjectSetupSheets = new List<ProjectSetupSheet>
                {
                    SheetWith("Level 1", new ProjectSetupSheet { AreaPlan = true, FloorPlan = true, ReflectedCeilingPlan = true }),
                    SheetWith("Level 1", new ProjectSetupSheet { StructuralPlan = true, FloorPlan = true }),
                    SheetWith("Roof Plan", new ProjectSetupSheet
                        { FloorPlan = true, ReflectedCeilingPlan = true, HideReflectedCeilingPlanViewTitle = true }),
                    SheetWith("Level 1", new ProjectSetupSheet { FloorPlan = true, ReflectedCeilingPlan = true })
                }
            };
            // The results are read back through GetLatest, so CreateProjectSetupViewPlans must
            // store its changes on the saved instance.
            Insert(instance);

            instance.CreateProjectSetupViewPlans();

            var stored = ProjectSetupInstance.GetLatest();
            string Plans(int sheet) => string.Join(", ", stored.ProjectSetupSheets[sheet].SourceViewSheet.SourceViewPlans.Single()
                .ProjectSetupViewPlans.Select(p => $"{p.ViewPlanType} {p.PlanTypeId} #{p.DetailNumber}{(p.HideViweportTitle ? " untitled" : "")}"));
            // An area plan wins over floor and ceiling plans, just as a structural plan wins over
            // a floor plan on the next sheet.
            Assert.Equal("AreaPlan 1 #3", Plans(0));
            Assert.Equal("StructuralPlan 4 #3", Plans(1));
            // A view named "Roof Plan" gets no ceiling plan, and the hidden-title flag moves onto
            // its floor plan.
            Assert.Equal("FloorPlan 2 #3 untitled", Plans(2));
            // The ceiling plan's detail number is the source's plus 100 (3 becomes 103), and it
            // comes before the floor plan.
            Assert.Equal("ReflectedCeilingPlan 3 #103, FloorPlan 2 #3", Plans(3));
        }

        [Fact]
        public void MatchPercentCountsFloorAndCeilingTemplatesFoundAmongPlanTemplates()
        {
            var doc = Project("/tmp/quaratro-tests/Office.rvt", out var sheet);
            var plan = (ViewPlan)PlacedViews(sheet).Single();
            foreach (var name in new[] { "Mech Floor", "Mech Ceiling", "Power Floor" })
                plan.CreateViewTemplate().Name = name;
            // A plan, not a template.
            plan.Name = "Power Ceiling";
            var set = new TradeSettingSet
            {
                TradeSettings = new List<TradeSetting>
                {
                    new TradeSetting
                        { FloorPlanViewTemplate = "Mech Floor", ReflectedCeilingPlanViewTemplate = "Mech Ceiling", StructuralPlanViewTemplate = "Steel" },
                    new TradeSetting { FloorPlanViewTemplate = "Power Floor", ReflectedCeilingPlanViewTemplate = "Power Ceiling" },
                    new TradeSetting { FloorPlanViewTemplate = "", ReflectedCeilingPlanViewTemplate = null },
                    // No template chosen.
                    new TradeSetting()
                }
            };

            // Of the four floor or ceiling names given, with the empty, null and structural names
            // ignored, three match a plan template and "Power Ceiling" names a plain plan: 3 of 4
            // is 75.
            Assert.Equal(75, set.MatchPercent(doc));
        }

        [Fact]
        public void AStructuralPlanExcludesFloorAndCeilingPlans()
        {
            // Initializer setters run in order, so setting StructuralPlan last clears the floor
            // and ceiling flags set before it.
            var trade = new TradeSetting { FloorPlan = true, ReflectedCeilingPlan = true, StructuralPlan = true };
            Assert.False(trade.FloorPlan || trade.ReflectedCeilingPlan);

            // Setting a floor plan clears the structural flag in turn.
            trade.FloorPlan = true;
            Assert.False(trade.StructuralPlan);

            trade.StructuralPlan = true;
            // Setting a ceiling plan after structural clears the structural flag as well.
            trade.ReflectedCeilingPlan = true;
            Assert.False(trade.StructuralPlan);
        }
    }
}
