/*
 * Holds a sheet's name, number, integer element id and Revit ViewSheet, with a flag for selection.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace QuaraTro.Models
{
    public class SelectableViewSheet
    {
        public string Name { get; set; }
        public int ElementId { get; set; }
        public string SheetNumber { get; set; }
        public Autodesk.Revit.DB.ViewSheet ViewSheet { get; set; }
        public bool IsSelected { get; set; }
    }
}
