/*
 * Reads one sheet from a Revit document into plain data. LoadSourceData finds the sheet by
 * SheetNumber, then records each floor or engineering plan placed on it as a SourceViewPlan with
 * its view, crop, viewport and label geometry. CopySourceTitleblock finds the sheet's title block,
 * loads its family into a target document when the two paths differ, and stores the source and
 * target symbol ids together with the negated title block location. SheetNumber must be set before
 * LoadSourceData. Each lookup uses First, so a missing sheet, viewport or title block throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using QuaraTro.Helpers;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace QuaraTro.Models
{
    public class SourceViewSheet
    {
        public string Name { get; set; }
        public string SheetNumber { get; set; }
        public int ElementId { get; set; }
        public bool DownloadComplete { get; set; }
        public XYZ TranslationCompensation { get; set; }
        public int SourceTitleblockFamilySymbolId { get; set; }
        public int TargetTitleblockFamilySymbolId { get; set; }
        public List<SourceViewPlan> SourceViewPlans { get; set; }

        /// <summary>
        /// Name and SheetNumber are overwritten with the values read back from the matched sheet.
        /// </summary>
        public void LoadSourceData(Document doc, ProjectSetupInstance projectSetupInstance)
        {
            ViewSheet sourceViewSheet = (from ViewSheet vs in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)) where vs.SheetNumber == SheetNumber select vs).First();
            Name = sourceViewSheet.Name;
            SheetNumber = sourceViewSheet.SheetNumber;
            LoadViewPlanData(sourceViewSheet, doc, projectSetupInstance);
        }

        /// <summary>
        /// SourceViewPlans is rebuilt from scratch on each call, so earlier results are discarded.
        /// </summary>
        private void LoadViewPlanData(ViewSheet viewSheet, Document sourceDoc, ProjectSetupInstance projectSetupInstance)
        {
            ISet<ElementId> placedViews = viewSheet.GetAllPlacedViews();

            // Keeps only views placed on this sheet whose type is FloorPlan or EngineeringPlan;
            // every other view type is skipped.
            var viewPlans = (from ViewPlan vp in new FilteredElementCollector(sourceDoc).OfClass(typeof(ViewPlan)) where placedViews.Contains(vp.Id) where (vp.ViewType is ViewType.FloorPlan or ViewType.EngineeringPlan) select vp).ToList();

            SourceViewPlans = new List<SourceViewPlan>();

            foreach (ViewPlan viewPlan in viewPlans)
            {
                // IsRotated is true whenever RightDirection differs from the X axis. SheetShift
                // starts at zero, CorrectForShiftedDoc at false, and the crop segment list starts
                // empty and is filled further down.
                SourceViewPlan sourceViewPlan = new SourceViewPlan()
                {
                    LevelId = viewPlan.GenLevel.Id.IntegerValue,
                    LevelName = viewPlan.GenLevel.Name,
                    Scale = viewPlan.Scale,
                    CropBoxIsSet = viewPlan.CropBoxActive,
                    Name = viewPlan.Name,
                    DetailNumber = viewPlan.get_Parameter(BuiltInParameter.VIEWER_DETAIL_NUMBER).AsString(),
                    CropBoxEnabled = viewPlan.CropBox.Enabled,
                    CropBoxVisible = viewPlan.CropBoxVisible,
                    TitleOnSheet = viewPlan.get_Parameter(BuiltInParameter.VIEW_DESCRIPTION).AsString(),
                    RightDirection = viewPlan.RightDirection,
                    OutlineMax = viewPlan.Outline.Max,
                    OutlineMin = viewPlan.Outline.Min,
                    CropBoxMax = viewPlan.CropBox.Max,
                    CropBoxMin = viewPlan.CropBox.Min,
                    SheetShift = XYZ.Zero,
                    TransformOrigin = viewPlan.CropBox.Transform.Origin,
                    CropShapeLines = new List<SourceCropShapeCurveLine>(),
                    CorrectForShiftedDoc = false,
                    IsRotated = !(viewPlan.RightDirection.IsAlmostEqualTo(XYZ.BasisX)),
                    ViewType = viewPlan.ViewType,
                    ViewTypeFamilyId = viewPlan.GetTypeId().IntegerValue,
                };
                // Finds the viewport that shows this view, to capture its type, box center and box
                // outline.
                Viewport sourcePlanViewport = (from Viewport v in new FilteredElementCollector(sourceDoc).OfClass(typeof(Viewport)) where v.ViewId == viewPlan.Id select v).First();
                Element sourceViewportType = sourceDoc.GetElement(sourcePlanViewport.GetTypeId());
                sourceViewPlan.ViewportTypeName = sourceViewportType.Name;
                sourceViewPlan.ViewportTypeId = sourceViewportType.Id.IntegerValue;
                XYZ viewportCenter = sourcePlanViewport.GetBoxCenter();
                sourceViewPlan.ViewportCenter = viewportCenter;
                Outline viewportOutline = sourcePlanViewport.GetBoxOutline();
                sourceViewPlan.ViewportOutlineMax = viewportOutline.MaximumPoint;
                sourceViewPlan.ViewportOutlineMin = viewportOutline.MinimumPoint;
                // The label fields are reset to empty first. GetLabelOutline can throw an
                // InternalException, and both that path and an empty outline leave the label
                // marked empty with null corners.
                try
                {
                    
                    sourceViewPlan.ViewportLabelIsEmpty = true;
                    sourceViewPlan.ViewportLabelOutlineMax = null;
                    sourceViewPlan.ViewportLabelOutlineMin = null;
                    Outline viewportLabelOutline = sourcePlanViewport.GetLabelOutline();
                    if (!viewportLabelOutline.IsEmpty)
                    {
                        sourceViewPlan.ViewportLabelIsEmpty = false;
                        sourceViewPlan.ViewportLabelOutlineMax = viewportLabelOutline.MaximumPoint;
                        sourceViewPlan.ViewportLabelOutlineMin = viewportLabelOutline.MinimumPoint;
                    }
                }
                catch (Autodesk.Revit.Exceptions.InternalException)
                {
                    sourceViewPlan.ViewportLabelIsEmpty = true;
                    sourceViewPlan.ViewportLabelOutlineMax = null;
                    sourceViewPlan.ViewportLabelOutlineMin = null;
                }
                sourceViewPlan.LevelName = viewPlan.GenLevel.Name;
                // Only the first loop of the crop shape is recorded; any further loops are
                // dropped.
                if (viewPlan.GetCropRegionShapeManager().GetCropShape().Count == 0)
                {
                    sourceViewPlan.CropRegionShapeIsSet = false;
                }
                else
                {
                    sourceViewPlan.CropRegionShapeIsSet = true;
                    // The running count becomes each segment's Order, which CropShape sorts by to
                    // rebuild the loop in the same sequence.
                    int count = 0;
                    foreach (Curve c in viewPlan.GetCropRegionShapeManager().GetCropShape()[0])
                    {
                        XYZ start_point = c.GetEndPoint(0);
                        XYZ end_point = c.GetEndPoint(1);
                        SourceCropShapeCurveLine sourceCropShapeCurveLine = new SourceCropShapeCurveLine()
                        {
                            StartPoint = start_point,
                            EndPoint = end_point,
                            Order = count,
                        };
                        sourceViewPlan.CropShapeLines.Add(sourceCropShapeCurveLine);
                        count = count + 1;
                    }
                }
                sourceViewPlan.DownloadComplete = true;
                SourceViewPlans.Add(sourceViewPlan);
                // This is set inside the loop, so a sheet with no matching plans keeps
                // DownloadComplete at its prior value.
                DownloadComplete = true;
            }

        }

        /// <summary>
        /// The title block is matched by owner view id in sourceDoc, so revitViewSheet must belong
        /// to the source document.
        /// </summary>
        public void CopySourceTitleblock(Document sourceDoc, Document targetDoc, ViewSheet revitViewSheet)
        {
            XYZ title_block_pivot = new XYZ();
            FamilyInstance tb = (from FamilyInstance fi in new FilteredElementCollector(sourceDoc).OfClass(typeof(FamilyInstance)).OfCategory(BuiltInCategory.OST_TitleBlocks)
                                 where fi.OwnerViewId == revitViewSheet.Id
                                 select fi).First();
            FamilySymbol titleblockSymbol = tb.Symbol;
            try
            {
                var point = (tb.Location as LocationPoint).Point;
                // The pivot is the negated title block location, and it ends up in
                // TranslationCompensation.
                title_block_pivot = point * -1;
                var family = titleblockSymbol.Family;

                // Loading is skipped when both documents share a path; the finally block then
                // finds the symbol in the target directly.
                if (sourceDoc.PathName != targetDoc.PathName)
                {
                    Document famDoc = sourceDoc.EditFamily(family);
                    famDoc.LoadFamily(targetDoc, new Helpers.FamilyLoadOptions());
                    famDoc.Close(false);
                }
            }
            catch (InvalidOperationException)
            {
                return;
            }
            finally
            {
                // Matches by family and type name; it throws when the target has no such title
                // block type.
                ElementId loadedFamSymbolId = (from FamilySymbol f in new FilteredElementCollector(targetDoc).OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_TitleBlocks) where f.Name == titleblockSymbol.Name && f.Family.Name == titleblockSymbol.Family.Name select f).First().Id;
                SourceTitleblockFamilySymbolId = titleblockSymbol.Id.IntegerValue;
                TargetTitleblockFamilySymbolId = loadedFamSymbolId.IntegerValue;
                TranslationCompensation = title_block_pivot;
            }
        }
    }
}
