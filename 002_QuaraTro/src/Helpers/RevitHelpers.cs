using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using QuaraTro.Models;

namespace QuaraTro.Helpers
{
    public static class RevitHelpers
    {
        /// <summary>
        /// "Architectural" (any case) gives way to the trade name; a name without it gets the
        /// trade name in front. With trade "Mechanical": "ARCHITECTURAL PLAN" becomes "Mechanical
        /// PLAN" and "Level 1" becomes "Mechanical Level 1".
        /// </summary>
        public static string RenameSheetOrView(string name, string tradeName)
        {
            if (Regex.IsMatch(name, "Architectural", RegexOptions.IgnoreCase))
            {
                return Regex.Replace(name, "Architectural", m => tradeName, RegexOptions.IgnoreCase);
            }

            return $"{tradeName} {name}";
        }

        /// <summary>
        /// The link instances whose documents are loaded.
        /// </summary>
        public static List<RevitLinkInstance> LoadLinkedRevitModels(Document doc)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>()
                .Where(l => l.GetLinkDocument() != null)
                .ToList();
        }

        public static List<SelectableViewSheet> GetSelectableViewSheets(Document doc)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .OrderBy(vs => vs.SheetNumber)
                .Select(vs => new SelectableViewSheet
                {
                    Name = vs.Name,
                    ElementId = vs.Id.IntegerValue,
                    SheetNumber = vs.SheetNumber,
                    ViewSheet = vs
                })
                .ToList();
        }

        /// <summary>
        /// Ids of the link types loaded in doc.
        /// </summary>
        public static List<int> GetLoadedRevitLinkTypes(Document doc)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(RevitLinkType))
                .Where(t => RevitLinkType.IsLoaded(doc, t.Id))
                .Select(t => t.Id.IntegerValue)
                .ToList();
        }
    }
}
