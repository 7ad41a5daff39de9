/*
 * Copies title block families from every linked Revit model into the host document. For each link,
 * families are found through their placed title block instances. Each family is opened as a family
 * document, loaded into the host with FamilyLoadOptions and closed without saving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaraTro.Helpers;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using Document = Autodesk.Revit.DB.Document;

namespace QuaraTro.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class ImportTitleblocks : IExternalCommand
    {

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Document doc = commandData.Application.ActiveUIDocument.Document;
            var linkedModels = RevitHelpers.LoadLinkedRevitModels(commandData.Application.ActiveUIDocument.Document);
            foreach (var linkedModel in linkedModels)
            {
                CopyTitleblocks(linkedModel.GetLinkDocument(), doc);
            }

            return Result.Succeeded;
        }


        private void CopyTitleblocks(Document sourceDoc, Document targetDoc)
        {
            // Only families with at least one placed title block instance in the linked document
            // are collected, so loaded but unplaced title block types are not copied.
            List<Family> allFamilies = new FilteredElementCollector(sourceDoc).OfClass(typeof(FamilyInstance)).OfCategory(BuiltInCategory.OST_TitleBlocks)
                .Cast<FamilyInstance>()
                .Select(x => x.Symbol.Family).Distinct().ToList();

            foreach (var family in allFamilies)
            {
                // An InvalidOperationException from one family is swallowed so the remaining
                // families still load, and Execute returns Succeeded either way.
                try
                {
                    Document famDoc = sourceDoc.EditFamily(family);
                    famDoc.LoadFamily(targetDoc, new FamilyLoadOptions());
                    famDoc.Close(false);
                }
                catch (InvalidOperationException e)
                {
                }
            }
        }

    }
}
