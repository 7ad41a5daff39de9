/*
 * Holds a snapshot of one plan view placed on a sheet: its crop box, crop shape, view outline,
 * viewport geometry and label geometry, plus methods that turn the snapshot into geometry.
 * GetTranslationVector is the shared base. It compares the viewport box on the sheet with the view
 * outline, both multiplied by the view scale, to find a plan shift, and TranslatedCenter and
 * GetTempCropBoxForViewportLabelPlacement start from it. CropShape rebuilds the crop boundary from
 * the recorded segments, and GetViewRotation turns RightDirection into an angle. Every method only
 * reads the stored properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace QuaraTro.Models
{
    /// <summary>
    /// The SourceViewSheet loader fills these properties; ViewportLabelOutlineMax and Min stay null
    /// when the viewport has no label, and the label methods below need them non-null.
    /// </summary>
    public class SourceViewPlan
    {
        public long ElementId { get; set; }
        public bool CropRegionShapeIsSet { get; set; }
        public string LevelName { get; set; }
        public string DetailNumber { get; set; }
        public int LevelId { get; set; }
        public int Scale { get; set; }
        public bool CropBoxIsSet { get; set; }
        public bool IsRotated { get; set; }
        public string Name { get; set; }
        public string TitleOnSheet { get; set; }
        public XYZ CropBoxMax { get; set; }
        public XYZ CropBoxMin { get; set; }
        public bool CropBoxEnabled { get; set; }
        public bool CropBoxVisible { get; set; }
        public XYZ TransformOrigin { get; set; }
        public XYZ RightDirection { get; set; }
        public UV OutlineMax { get; set; }
        public UV OutlineMin { get; set; }
        public XYZ ViewportCenter { get; set; }
        public XYZ ViewportOutlineMax { get; set; }
        public XYZ ViewportOutlineMin { get; set; }
        public bool ViewportLabelIsEmpty { get; set; }
        public XYZ ViewportLabelOutlineMax { get; set; }
        public XYZ ViewportLabelOutlineMin { get; set; }
        public XYZ SheetShift { get; set; }
        public string ViewportTypeName { get; set; }
        public int ViewportTypeId { get; set; }
        public bool DownloadComplete { get; set; }
        public bool CorrectForShiftedDoc { get; set; }
        public ViewType ViewType { get; set; }
        public int ViewTypeFamilyId { get; set; }
        public int ParentViewId { get; set; }
        public List<SourceCropShapeCurveLine> CropShapeLines { get; set; }
        public List<ProjectSetupViewPlan> ProjectSetupViewPlans { get; set; }

        /// <summary>
        /// Returns the shift together with Scale as a double, so callers convert with the same
        /// factor; Z is always zero, so the shift stays in plan.
        /// </summary>
        public (XYZ, double) GetTranslationVector()
        {
            XYZ transformOriginForTranslation = new XYZ();
            // A rotated view keeps the zero vector here, so only the outline comparison drives its
            // shift.
            if (!IsRotated)
            {
                transformOriginForTranslation = TransformOrigin;
            }
            double convertedScale = Convert.ToDouble(Scale);
            // Example with Scale 100: ViewportOutlineMax.X 1.5, OutlineMax.U 1.2 and an unrotated
            // TransformOrigin.X of 10 give 150 − 120 − 10 = 20.
            double translatedX = (ViewportOutlineMax.X * convertedScale) - (OutlineMax.U * convertedScale) - transformOriginForTranslation.X;
            double translatedY = (ViewportOutlineMax.Y * convertedScale) - (OutlineMax.V * convertedScale) - transformOriginForTranslation.Y;
            XYZ translationVector = new XYZ(translatedX, translatedY, 0.0);
            return (translationVector, convertedScale);
        }

        /// <summary>
        /// Shifts the crop box corners by the translation vector, takes their midpoint and divides
        /// by the scale; Z comes from the recorded viewport center.
        /// </summary>
        public XYZ TranslatedCenter()
        {
            (XYZ translationVector, double convertedScale) = GetTranslationVector();
            XYZ translatedMax = CropBoxMax + translationVector;
            XYZ translatedMin = CropBoxMin + translationVector;
            // Example: a translated min X of 0 and max X of 40 at scale 100 give (20 + 0) / 100 =
            // 0.2.
            double translatedCenterX = ((((translatedMax.X - translatedMin.X) / 2.0) + translatedMin.X) / convertedScale);
            double translatedCenterY = ((((translatedMax.Y - translatedMin.Y) / 2.0) + translatedMin.Y) / convertedScale);
            XYZ translatedCenter = new XYZ(translatedCenterX, translatedCenterY, ViewportCenter.Z);
            return translatedCenter;
        }

        /// <summary>
        /// Estimates a viewport center from the label outline alone, with no scale applied. The
        /// label corners must be non-null, which holds only when ViewportLabelIsEmpty is false.
        /// </summary>
        public XYZ GetTempViewportCenter(XYZ maxAdjustment, XYZ minAdjustment)
        {
            double adjustment = maxAdjustment.Y - minAdjustment.Y;
            double labelOutlineHeight = ViewportLabelOutlineMax.Y - ViewportLabelOutlineMin.Y + adjustment;
            // The assumed viewport top lies two label heights above the label top, plus the max
            // adjustment; the height is widened by the difference between the two adjustments' Y.
            double viewportOutlineMaxY = (labelOutlineHeight * 2.0) + ViewportLabelOutlineMax.Y + maxAdjustment.Y;
            double viewportTempCenterX = ((ViewportLabelOutlineMax.X + maxAdjustment.X - ViewportLabelOutlineMin.X + minAdjustment.X) / 2.0) + ViewportLabelOutlineMin.X;
            // Example with no adjustments and a label from Y 1.0 to 1.1: the height is 0.1, the
            // top is 1.3, and the center Y is (1.3 − 1.1) / 2 + 1.1 = 1.2.
            double viewportTempCenterY = ((viewportOutlineMaxY - ViewportLabelOutlineMax.Y + maxAdjustment.Y) / 2.0) + ViewportLabelOutlineMax.Y;

            XYZ viewportTempCenter = new XYZ(viewportTempCenterX, viewportTempCenterY, ViewportLabelOutlineMax.Z);

            return viewportTempCenter;
        }

        /// <summary>
        /// Label corners are scaled to model units, the translation vector and scaled sheet shift
        /// are removed, and the scaled adjustments are added. viewportNudge is added unscaled, so
        /// it must already be in model units.
        /// </summary>
        public BoundingBoxXYZ GetTempCropBoxForViewportLabelPlacement(XYZ maxAdjustment, XYZ minAdjustment, XYZ viewportNudge)
        {
            ( XYZ translationVector, double convertedScale) = GetTranslationVector();
            XYZ sheetShiftOffset = SheetShift * convertedScale;
            double labelOutlineHeightScaled = (ViewportLabelOutlineMax.Y - ViewportLabelOutlineMin.Y) * convertedScale;
            double labelOutlineWidthScaled = (ViewportLabelOutlineMax.X - ViewportLabelOutlineMin.X) * convertedScale;
            XYZ translatedMax = (ViewportLabelOutlineMax * convertedScale) - translationVector + (maxAdjustment * convertedScale) + viewportNudge - sheetShiftOffset;
            XYZ translatedMin = (ViewportLabelOutlineMin * convertedScale) - translationVector + (minAdjustment * convertedScale) + viewportNudge - sheetShiftOffset;
            // The box is widened by half the label width on each side and spans one label height
            // upward from the adjusted label top, because tempMin takes translatedMax.Y.
            XYZ tempMax = new XYZ(translatedMax.X + (labelOutlineWidthScaled / 2.0), translatedMax.Y + labelOutlineHeightScaled, translatedMax.Z);
            XYZ tempMin = new XYZ(translatedMin.X - (labelOutlineWidthScaled / 2.0), translatedMax.Y, translatedMin.Z);
            BoundingBoxXYZ tempCropBox = new BoundingBoxXYZ();
            tempCropBox.Max = tempMax;
            tempCropBox.Min = tempMin;
            tempCropBox.Enabled = true;
            return tempCropBox;
        }

        /// <summary>
        /// Segments are sorted by Order before joining, since CurveLoop.Append needs each line to
        /// continue from the previous end; an empty segment list gives an empty loop.
        /// </summary>
        public CurveLoop CropShape()
        {
            IOrderedEnumerable<SourceCropShapeCurveLine> orderedCropLines = CropShapeLines.OrderBy((x) => x.Order);
            CurveLoop cropShape = new CurveLoop();
            foreach (SourceCropShapeCurveLine curveLine in orderedCropLines)
            {
                Line line = Autodesk.Revit.DB.Line.CreateBound(curveLine.StartPoint, curveLine.EndPoint);
                cropShape.Append(line);
            }
            return cropShape;
        }

        /// <summary>
        /// Scales the outline corner by the view scale; the fixed Z of 100 above and −100 below
        /// gives the box depth around the plan.
        /// </summary>
        public XYZ UnboundCropBoxMax()
        {
            double max_x = OutlineMax.U * Scale;
            double max_y = OutlineMax.V * Scale;
            double max_z = 100;
            XYZ maxPoint = new XYZ(max_x, max_y, max_z);
            return maxPoint;
        }
        public XYZ UnboundCropBoxMin()
        {
            double min_x = OutlineMin.U * Scale;
            double min_y = OutlineMin.V * Scale;
            double min_z = -100;
            XYZ minPoint = new XYZ(min_x, min_y, min_z);
            return minPoint;
        }

        /// <summary>
        /// AngleTo returns 0 to π, so a negative Y flips it into the π to 2π range, giving a full
        /// counterclockwise angle. Example: (0, −1, 0) gives π/2, which flips to 3π/2.
        /// </summary>
        public double GetViewRotation()
        {
            XYZ viewportDirection = RightDirection;

            double rotation = viewportDirection.AngleTo(XYZ.BasisX);
            if (viewportDirection.Y < 0.0)
            {
                rotation = (Math.PI * 2) - rotation;
            }
            return rotation;
        }
    }
}
