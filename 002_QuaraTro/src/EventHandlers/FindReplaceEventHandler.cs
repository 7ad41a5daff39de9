/*
 * Applies the queued sheet and view renames in AppBar.RefactorStack to the active document when
 * its external event is raised. It then shows the Project Browser and tells AppBar the refactor is
 * complete. Each queued entry carries an element id, a change type and the new value.
 */
using System;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QuaraTro.Models;

namespace QuaraTro.EventHandlers
{
    [Transaction(TransactionMode.Manual)]
    public class FindReplaceEventHandler : IExternalEventHandler
    {

        public void Execute(UIApplication app)
        {
            Document doc = app.ActiveUIDocument.Document;

            RunFindReplace(doc);
            RefreshDockablePanel();

            AppBar.RefactorComplete();
        }


        /// <summary>
        /// Shows Revit's built-in Project Browser pane through a DockablePane created for its id.
        /// </summary>
        private void RefreshDockablePanel()
        {
            DockablePaneId projectBrowserId = DockablePanes.BuiltInDockablePanes.ProjectBrowser;
            var dock = new DockablePane(projectBrowserId);
            dock.Show();
        }

        private void RunFindReplace(Document doc)
        {
            // Each entry gets its own transaction, so a rejected value rolls back only that entry
            // and the loop moves on. Renames committed by earlier entries are kept.
            foreach (var r in AppBar.RefactorStack)
            {
                ElementId itemId = new ElementId(r.ElementId);
                // A sheet or view deleted since the preview is skipped.
                if (doc.GetElement(itemId) == null)
                {
                    continue;
                }

                Transaction trxs = new Transaction(doc);
                trxs.Start("Refactoring Names");

                // Only "Sheet Name", "Sheet Number" and "View Name" change anything; any other
                // Type starts and commits an empty transaction.
                switch (r.Type)
                {
                    case "Sheet Name":
                        // The element must be a ViewSheet for First to find it.
                        ViewSheet viewSheetName =
                            new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Where(i => i.Id == itemId)
                                .Cast<ViewSheet>().First();
                        try
                        {
                            // An ArgumentException from Revit, for example for a value it rejects,
                            // is caught. The transaction is rolled back and the entry is skipped
                            // with continue, which also skips the Commit below.
                            viewSheetName.Name = r.NewValue;
                        }
                        catch (Autodesk.Revit.Exceptions.ArgumentException)
                        {
                            trxs.RollBack();
                            continue;
                        }
                        break;
                    case "Sheet Number":
                        ViewSheet viewSheetNumber =
                            new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Where(i => i.Id == itemId)
                                .Cast<ViewSheet>().First();

                        try
                        {
                            viewSheetNumber.SheetNumber = r.NewValue;
                        }
                        catch (Autodesk.Revit.Exceptions.ArgumentException)
                        {
                            trxs.RollBack();
                            continue;
                        }
                        break;
                    case "View Name":
                        // A plain View filter also finds sheets, since ViewSheet derives from
                        // View.
                        View view =
                            new FilteredElementCollector(doc).OfClass(typeof(View)).Where(i => i.Id == itemId)
                                .Cast<View>().First();

                        try
                        {
                            view.Name = r.NewValue;
                        }
                        catch (Autodesk.Revit.Exceptions.ArgumentException)
                        {
                            trxs.RollBack();
                            continue;
                        }
                        break;

                }


                // Reached only by entries whose rename succeeded or whose Type matched no case.
                trxs.Commit();
            }
        }


        public string GetName()
        {
            return "Refactor Names Event";
        }

    }

}
