/*
 * One crop boundary segment by its two endpoints; Order places it in the loop.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace QuaraTro.Models
{
    public class SourceCropShapeCurveLine
    {
        public XYZ StartPoint { get; set; }
        public XYZ EndPoint { get; set; }
        public int Order { get; set; }
    }
}
