/*
 * Creates one plan view in a Revit document from a SourceViewPlan description and places it on a
 * sheet as a viewport. Create drives the whole path: it resolves the level, creates and names the
 * view, rebuilds the crop box and crop shape, places the viewport, assigns the viewport type and
 * view template, and records ids and timestamps on this object. When the source viewport has a
 * label, Create places the viewport at most twice, comparing the label outline with the source and
 * deleting the first viewport if it misses. Level and viewport-type lookups read the maps held on
 * the static ProjectSetupInstance of the two event handler classes.
 */
using QuaraTro.EventHandlers;
using QuaraTro.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;

namespace QuaraTro.Models
{
    /// <summary>
    /// Holds the settings for one plan view to be created and the results Create writes back: the
    /// name, element ids, completion flags and timestamps.
    /// </summary>
    public class ProjectSetupViewPlan
    {
        /// <summary>
        /// Create checks ViewPlanType to choose the sheet's view template for FloorPlan,
        /// ReflectedCeilingPlan and StructuralPlan; it applies no template to AreaPlan.
        /// </summary>
        public enum ViewPlanTypes
        {
            FloorPlan,
            ReflectedCeilingPlan,
            AreaPlan,
            StructuralPlan
        }

        public string Name { get; set; }
        /// <summary>
        /// Set by Create from the new view's element id integer value.
        /// </summary>
        public int ViewId { get; set; }
        /// <summary>
        /// Set by both PlaceView overloads; in the labelled branch a second pass overwrites it with
        /// the replacement viewport's id.
        /// </summary>
        public int ViewPortId { get; set; }
        /// <summary>
        /// Used as the id of the ViewFamilyType that ViewPlan.Create uses for the new view.
        /// </summary>
        public int PlanTypeId { get; set; }
        public ViewPlanTypes ViewPlanType { get; set; }
        public DateTime BeganCreationAt { get; set; }
        public DateTime FinishedCreationAt { get; set; }
        public DateTime BeganPlacementAt { get; set; }
        public DateTime FinishedPlacementAt { get; set; }
        public bool Completed { get; set; }
        public bool PlacedOnSheet { get; set; }
        public int SourceParentViewId { get; set; }
        /// <summary>
        /// When true, Create switches the placed viewport to the blank-title type from
        /// GetBlankViewportTitleElementType.
        /// </summary>
        public bool HideViweportTitle { get; set; }
        /// <summary>
        /// Written to the view's VIEWPORT_DETAIL_NUMBER parameter at the end of Create.
        /// </summary>
        public string DetailNumber { get; set; }

        /// <summary>
        /// Finds the level the new view goes on. With sameDoc the source level id is used as is.
        /// Otherwise it looks for a level map in the project setup instance and then, if that
        /// lookup throws for any reason, in the linked-model instance.
        /// </summary>
        public ElementId LevelId(SourceViewPlan sourceViewPlan, bool sameDoc)
        {
            if(sameDoc == true)
            {
                return new ElementId(sourceViewPlan.LevelId);
            }

            LevelMap levelMap;
            try
            {
                // First throws InvalidOperationException when no map has this source level. The
                // empty catch turns that into the fallback lookup below.
                levelMap = ProjectSetupStartEventHandler.ProjectSetupInstance.LevelMaps.First(x => x.SourceLevelId == sourceViewPlan.LevelId);
                return new ElementId(levelMap.TargetLevelId);
            }
            catch (Exception)
            {
                
            }

            // No guard here: if neither instance maps the level, First throws to the caller of
            // Create.
            levelMap = CopyFromLinkedModelEventHandler.ProjectSetupInstance.LevelMaps.First(x => x.SourceLevelId == sourceViewPlan.LevelId);
            return new ElementId(levelMap.TargetLevelId);
        }

        /// <summary>
        /// Collects every element whose parameter with the given built-in id equals the view's id,
        /// then takes the first one that is not the view itself. Create rotates and moves the
        /// element it returns.
        /// </summary>
        private Element GetCropBox(ViewPlan viewPlan, Document targetDoc)
        {
            ParameterValueProvider parameterValueProvider = new ParameterValueProvider(new ElementId(-1002100));
            FilterElementIdRule filterElementIdRule = new FilterElementIdRule(parameterValueProvider, new FilterNumericEquals(), viewPlan.Id);
            ElementParameterFilter elementParameterFilter = new ElementParameterFilter(filterElementIdRule);
            // FirstOrDefault yields null when nothing but the view matches, and GetElement then
            // gets a null id.
            ElementId cropId = new FilteredElementCollector(targetDoc).WherePasses(elementParameterFilter).ToElementIds()
                .FirstOrDefault(eid => eid.IntegerValue != viewPlan.Id.IntegerValue);
            return targetDoc.GetElement(cropId);
        }

        /// <summary>
        /// Builds the view, places it on the sheet named by projectSetupSheet.ViewSheetId and
        /// returns the final view name. It needs an open transaction on doc, because it creates,
        /// changes and can delete elements.
        /// </summary>
        public string Create(SourceViewPlan sourceViewPlan, ProjectSetupSheet projectSetupSheet, Document doc, bool sameDoc, bool copyFromLinkedModel)
        {
            string newViewPlanName;
            BeganCreationAt = DateTime.Now;
            Viewport newViewport;
            ElementId matchingViewPlanTypeId = new ElementId(PlanTypeId);
            ViewFamilyType planType = doc.GetElement(matchingViewPlanTypeId) as ViewFamilyType;

            // The level comes from LevelId, so a missing level map fails here before any element
            // is created.
            ElementId sourceLevelId = LevelId(sourceViewPlan, sameDoc);

            XYZ directionVector = sourceViewPlan.RightDirection;
            XYZ transformOrigin = sourceViewPlan.TransformOrigin;

            ViewPlan newViewPlan = ViewPlan.Create(
                doc,
                matchingViewPlanTypeId,
                sourceLevelId
            );

            // All category groups stay hidden while the crop box and viewport are set up. Near the
            // end of Create they are shown again.
            newViewPlan.AreAnnotationCategoriesHidden = true;
            newViewPlan.AreImportCategoriesHidden = true;
            newViewPlan.AreAnalyticalModelCategoriesHidden = true;
            newViewPlan.AreModelCategoriesHidden = true;
            newViewPlan.Scale = sourceViewPlan.Scale;

            if(copyFromLinkedModel)
            {
                newViewPlanName = sourceViewPlan.Name;
            }
            else
            {
                // Names copied from a linked model stay unchanged. All others go through
                // RenameSheetOrView with the sheet's trade name.
                newViewPlanName = RevitHelpers.RenameSheetOrView(sourceViewPlan.Name, projectSetupSheet.TradeName);
            }

            // Check for another view plan of the same type with the same name in the document
            while (new FilteredElementCollector(doc)
                .OfClass(typeof(ViewPlan))
                .Cast<ViewPlan>()
                .Any(vs => vs.Name == newViewPlanName && vs.ViewType == newViewPlan.ViewType && vs.Id != newViewPlan.Id))
            {
                // The prefix is added again while the new name is still taken.
                newViewPlanName = "Z - " + newViewPlanName;
            }

            // The loop above compares only views of the same ViewType and skips the new view. If
            // "A-101" is taken, the name becomes "Z - A-101", and if that is taken too, "Z - Z -
            // A-101".
            newViewPlan.Name = newViewPlanName;
            Name = newViewPlan.Name;
            ViewId = newViewPlan.Id.IntegerValue;

            // The view description (title on sheet) is renamed with the trade name unless the view
            // is copied from a linked model. The next block copies it unchanged in that case. An
            // empty TitleOnSheet leaves the description untouched.
            if(sourceViewPlan.TitleOnSheet.Length > 0 && copyFromLinkedModel == false)
            {
                newViewPlan.get_Parameter(BuiltInParameter.VIEW_DESCRIPTION).Set(RevitHelpers.RenameSheetOrView(sourceViewPlan.TitleOnSheet, projectSetupSheet.TradeName));
            }

            if(sourceViewPlan.TitleOnSheet.Length > 0 & copyFromLinkedModel == true)
            {
                newViewPlan.get_Parameter(BuiltInParameter.VIEW_DESCRIPTION).Set(sourceViewPlan.TitleOnSheet);
            }

            // Without a viewport label the view is placed once and then moved by a computed nudge.
            // With a label, the else branch may place it twice.
            if (sourceViewPlan.ViewportLabelIsEmpty)
            {
                if (sourceViewPlan.CropBoxIsSet)
                {
                    // Resetting to an empty bounding box first gives a starting box whose centre
                    // is used as the rotation axis below.
                    newViewPlan.CropBox = new BoundingBoxXYZ();
                    newViewPlan.CropBoxActive = true;

                    // Rotate crop box if it's not already aligned with cardinal directions
                    if (!directionVector.IsAlmostEqualTo(XYZ.BasisX))
                    {
                        // Calculate the center of the crop box
                        XYZ centerPoint = 0.5 * (newViewPlan.CropBox.Max + newViewPlan.CropBox.Min);

                        Line rotationAxis = Line.CreateBound(centerPoint, centerPoint + XYZ.BasisZ);
                        Element cropElement = GetCropBox(newViewPlan, doc);
                        double angle = sourceViewPlan.GetViewRotation();
                        // The crop element is rotated about a vertical axis through the box centre
                        // by the source view's rotation, then moved by the source transform
                        // origin.
                        ElementTransformUtils.RotateElement(doc, cropElement.Id, rotationAxis, angle);
                        ElementTransformUtils.MoveElement(doc, cropElement.Id, transformOrigin);
                    }

                    // if active crop box shape doesn't match revit crop boundaries, nothing works right
                    if (sourceViewPlan.CropRegionShapeIsSet == true)
                    {
                        // The crop shape is applied before the final CropBox assignment below,
                        // which then sets the source min, max and enabled flag.
                        newViewPlan.GetCropRegionShapeManager().SetCropShape(sourceViewPlan.CropShape());
                    }

                    BoundingBoxXYZ cropBox = new BoundingBoxXYZ();
                    cropBox.Max = sourceViewPlan.CropBoxMax;
                    cropBox.Min = sourceViewPlan.CropBoxMin;
                    cropBox.Enabled = sourceViewPlan.CropBoxEnabled;
                    newViewPlan.CropBox = cropBox;
                }

                else
                {
                    // Without a set crop box, the unbound extents from the source are used and
                    // cropping is still switched on.
                    BoundingBoxXYZ cropBox = new BoundingBoxXYZ();
                    cropBox.Max = sourceViewPlan.UnboundCropBoxMax();
                    cropBox.Min = sourceViewPlan.UnboundCropBoxMin();
                    cropBox.Enabled = sourceViewPlan.CropBoxEnabled;
                    newViewPlan.CropBox = cropBox;
                    newViewPlan.CropBoxActive = true;
                }

                newViewPlan.CropBoxVisible = sourceViewPlan.CropBoxVisible;
                newViewport = PlaceView(newViewPlan, sourceViewPlan, projectSetupSheet, doc, copyFromLinkedModel);
                // Calculate the nudge vector for viewport positioning
                XYZ nudge = GetViewportNudge(newViewport, newViewPlan, sourceViewPlan, sourceViewPlan.SheetShift);

                // Set the new box center for the viewport
                XYZ newBoxCenter = newViewport.GetBoxCenter() - nudge * (1.0 / newViewPlan.Scale);
                newViewport.SetBoxCenter(newBoxCenter);
            }
            else
            {
                // Up to two passes are made. Pass 1 places the viewport using zero adjustments. If
                // the label outline misses the source outline, pass 2 places it again using the
                // measured adjustments and the nudge from pass 1.
                bool labelPlacementPerfect = false;
                int labelPlacementPass = 0;
                XYZ maxAdjustment = new XYZ();
                XYZ minAdjustment = new XYZ();
                XYZ viewportNudge = new XYZ();
                do
                {
                    labelPlacementPass += 1;
                    //Set a temp crop that will allow the viewport to be placed
                    BoundingBoxXYZ tempCropBox = sourceViewPlan.GetTempCropBoxForViewportLabelPlacement(maxAdjustment, minAdjustment, viewportNudge);
                    newViewPlan.CropBox = tempCropBox;
                    newViewPlan.CropBoxActive = true;

                    //Check to see how close we got to label placment
                    newViewport = PlaceView(newViewPlan, sourceViewPlan, projectSetupSheet, doc, maxAdjustment, minAdjustment, copyFromLinkedModel);
                    if (sourceViewPlan.CropBoxIsSet)
                    {
                        newViewPlan.CropBox = new BoundingBoxXYZ();
                        newViewPlan.CropBoxActive = true;

                        // Rotate crop box if it's not already aligned with cardinal directions
                        if (!directionVector.IsAlmostEqualTo(XYZ.BasisX) && labelPlacementPass == 1)
                        {
                            // Calculate the center of the crop box
                            XYZ centerPoint = 0.5 * (newViewPlan.CropBox.Max + newViewPlan.CropBox.Min);

                            Line rotationAxis = Line.CreateBound(centerPoint, centerPoint + XYZ.BasisZ);
                            Element cropElement = GetCropBox(newViewPlan, doc);
                            double angle = sourceViewPlan.GetViewRotation();
                            ElementTransformUtils.RotateElement(doc, cropElement.Id, rotationAxis, angle);
                            ElementTransformUtils.MoveElement(doc, cropElement.Id, transformOrigin);
                        }

                        // if active crop box shape doesn't match revit crop boundaries, nothing works right
                        if (sourceViewPlan.CropRegionShapeIsSet == true)
                        {
                            newViewPlan.GetCropRegionShapeManager().SetCropShape(sourceViewPlan.CropShape());
                        }

                        BoundingBoxXYZ cropBox = new BoundingBoxXYZ();
                        cropBox.Max = sourceViewPlan.CropBoxMax;
                        cropBox.Min = sourceViewPlan.CropBoxMin;
                        cropBox.Enabled = sourceViewPlan.CropBoxEnabled;
                        newViewPlan.CropBox = cropBox;
                    }

                    else
                    {
                        BoundingBoxXYZ cropBox = new BoundingBoxXYZ();
                        cropBox.Max = sourceViewPlan.UnboundCropBoxMax();
                        cropBox.Min = sourceViewPlan.UnboundCropBoxMin();
                        cropBox.Enabled = sourceViewPlan.CropBoxEnabled;
                        newViewPlan.CropBox = cropBox;
                        newViewPlan.CropBoxActive = true;
                    }
                    newViewPlan.CropBoxVisible = sourceViewPlan.CropBoxVisible;
                    // Calculate the nudge vector for viewport positioning
                    viewportNudge = GetViewportNudge(newViewport, newViewPlan, sourceViewPlan, sourceViewPlan.SheetShift);
                    //At this time due to a lack of results, check to see if a label may be nudged to force success
                    if (LabelPlacementPerfect(sourceViewPlan, newViewport) == false && labelPlacementPass < 2)
                    {
                        //Calculate the largest adjustments that can be made and still get the label to be the same size
                        (maxAdjustment, minAdjustment) = GetLabelOutlineAdjustments(sourceViewPlan, newViewport);

                        //Delete the viewport so it can be placed again with the adjustments
                        ViewSheet viewSheet = doc.GetElement(newViewport.SheetId) as ViewSheet;
                        // The viewport is removed so the next pass can create a fresh one.
                        // ViewPortId is then overwritten by PlaceView.
                        viewSheet.DeleteViewport(newViewport);
                    }
                    else
                    {
                        labelPlacementPerfect = true;
                    }
                } while (labelPlacementPerfect == false && labelPlacementPass < 2); // At this time I am only giving this a second chance
            }
            

            if (HideViweportTitle)
            {
                // This runs after placement and replaces the type PlaceView assigned from
                // GetViewportTypeId.
                ElementId matchingViewportTypeId = GetBlankViewportTitleElementType(doc);
                newViewport.get_Parameter(BuiltInParameter.ELEM_TYPE_PARAM).Set(matchingViewportTypeId);
            }

            if (ViewPlanType == ViewPlanTypes.FloorPlan)
            {
                // The template is matched by name among template views only. The first view with
                // that name wins.
                View matchingViewTemplate = new FilteredElementCollector(doc)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .Where(v => v.IsTemplate)
                    .FirstOrDefault(v => v.Name == projectSetupSheet.FloorPlanViewTemplate);

                if (matchingViewTemplate != null)
                {
                    newViewPlan.ViewTemplateId = matchingViewTemplate.Id;
                }
                else
                {
                    // With no matching template, every parameter named "View Template" on the view
                    // is set to InvalidElementId, so the view has no template.
                    IList<Parameter> viewTemplateParameter = newViewPlan.GetParameters("View Template");
                    foreach (Parameter p in viewTemplateParameter)
                    {
                        p.Set(ElementId.InvalidElementId);
                    }
                }
            }

            if (ViewPlanType == ViewPlanTypes.ReflectedCeilingPlan)
            {
                // This block matches the sheet's reflected ceiling plan template name in the same
                // way as the floor plan block.
                View matchingViewTemplate = new FilteredElementCollector(doc)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .Where(v => v.IsTemplate)
                    .FirstOrDefault(v => v.Name == projectSetupSheet.ReflectedCeilingPlanViewTemplate);

                if (matchingViewTemplate != null)
                {
                    newViewPlan.ViewTemplateId = matchingViewTemplate.Id;
                }
                else
                {
                    IList<Parameter> viewTemplateParameter = newViewPlan.GetParameters("View Template");
                    foreach (Parameter p in viewTemplateParameter)
                    {
                        p.Set(ElementId.InvalidElementId);
                    }
                }
            }
            if (ViewPlanType == ViewPlanTypes.StructuralPlan)
            {
                // This block matches the sheet's structural plan template name in the same way as
                // the floor plan block.
                View matchingViewTemplate = new FilteredElementCollector(doc)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .Where(v => v.IsTemplate)
                    .FirstOrDefault(v => v.Name == projectSetupSheet.StructuralPlanViewTemplate);

                if (matchingViewTemplate != null)
                {
                    newViewPlan.ViewTemplateId = matchingViewTemplate.Id;
                }
                else
                {
                    IList<Parameter> viewTemplateParameter = newViewPlan.GetParameters("View Template");
                    foreach (Parameter p in viewTemplateParameter)
                    {
                        p.Set(ElementId.InvalidElementId);
                    }
                }
            }

            // These lines reverse the hiding done right after the view was created.
            newViewPlan.AreAnnotationCategoriesHidden = false;
            newViewPlan.AreAnalyticalModelCategoriesHidden = false;
            newViewPlan.AreModelCategoriesHidden = false;
            newViewPlan.AreImportCategoriesHidden = false;
            // The detail number is set through a parameter on the view plan rather than on the
            // viewport element.
            newViewPlan.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER).Set(DetailNumber);

            Completed = true;
            FinishedCreationAt = DateTime.Now;
            return Name;
        }

        /// <summary>
        /// Chooses the viewport type for a placed view. A viewport title family map from the
        /// linked-model or project-setup instance, matched on the source type id, takes priority.
        /// Otherwise it looks up an ElementType by name, first with " (Imported)" appended and then
        /// by the exact name.
        /// </summary>
        private ElementId GetViewportTypeId(SourceViewPlan sourceViewPlan, Document doc, bool copyFromLinkedModel)
        {
            ElementId matchingViewportTypeId;
            ViewportTitleFamilyMap viewportTitleFamilyMap;

            if (copyFromLinkedModel == true)
            {
                viewportTitleFamilyMap = CopyFromLinkedModelEventHandler.ProjectSetupInstance.ViewportTitleFamilyMaps
                  .FirstOrDefault(x => x.SourceFamilyId == sourceViewPlan.ViewportTypeId);
            }
            else
            {
                viewportTitleFamilyMap = ProjectSetupStartEventHandler.ProjectSetupInstance.ViewportTitleFamilyMaps
                    .FirstOrDefault(x => x.SourceFamilyId == sourceViewPlan.ViewportTypeId);
            }


            if (viewportTitleFamilyMap != null)
            {
                matchingViewportTypeId = new ElementId(viewportTitleFamilyMap.TargetFamilyId);
            }
            else
            {
                try
                {
                    /*
                     * Attempt to match the first viewport type name
                     */
                    ElementType matchingViewportType = new FilteredElementCollector(doc)
                        .OfClass(typeof(ElementType))
                        .Cast<ElementType>()
                        .First(et => et.Name == sourceViewPlan.ViewportTypeName + " (Imported)");

                    // A side effect: when the matched type's "Show Title" parameter holds 2, it is
                    // set to 1 on the type itself, which changes every viewport of that type.
                    IList<Parameter> viewportTitleAugment = matchingViewportType.GetParameters("Show Title");
                    if (viewportTitleAugment.Any())
                    {
                        Parameter p = viewportTitleAugment.First();
                        if (p.AsInteger() == 2)
                        {
                            p.Set(1);
                        }
                    }

                    matchingViewportTypeId = matchingViewportType.Id;
                }
                catch (InvalidOperationException)
                {
                    /*
                     * If it can't find a match to the first one, attempt to match the second one
                     */
                    ElementType matchingViewportType = new FilteredElementCollector(doc)
                        .OfClass(typeof(ElementType))
                        .Cast<ElementType>()
                        .First(et => et.Name == sourceViewPlan.ViewportTypeName);

                    IList<Parameter> viewportTitleAugment = matchingViewportType.GetParameters("Show Title");
                    if (viewportTitleAugment.Any())
                    {
                        Parameter p = viewportTitleAugment.First();
                        if (p.AsInteger() == 2)
                        {
                            p.Set(1);
                        }
                    }

                    matchingViewportTypeId = matchingViewportType.Id;
                }
            }

            return matchingViewportTypeId;
        }

        /// <summary>
        /// This overload is used by the labelled branch. The placement point comes from the
        /// source's temporary centre, adjusted by the label outline corrections.
        /// </summary>
        private Viewport PlaceView(ViewPlan newViewPlan, SourceViewPlan sourceViewPlan, ProjectSetupSheet projectSetupSheet, Document doc, XYZ maxAdjustment, XYZ minAdjustment, bool copyFromLinkedModel)
        {
            BeganPlacementAt = DateTime.Now;
            XYZ placementPoint = sourceViewPlan.GetTempViewportCenter(maxAdjustment, minAdjustment);
            ElementId viewSheetId = new ElementId(projectSetupSheet.ViewSheetId);
            ElementId matchingViewportTypeId = GetViewportTypeId(sourceViewPlan, doc, copyFromLinkedModel);
            Viewport newViewport = Viewport.Create(doc, viewSheetId, newViewPlan.Id, placementPoint);
            ViewPortId = newViewport.Id.IntegerValue;
            // The type is set through ELEM_TYPE_PARAM after creation, so Viewport.Create first
            // places the viewport with its default type.
            newViewport.get_Parameter(BuiltInParameter.ELEM_TYPE_PARAM).Set(matchingViewportTypeId);

            FinishedPlacementAt = DateTime.Now;

            return newViewport;
        }

        /// <summary>
        /// This overload is used by the unlabelled branch. It places the viewport at the source's
        /// translated centre, and Create then corrects it with the nudge.
        /// </summary>
        private Viewport PlaceView(ViewPlan newViewPlan, SourceViewPlan sourceViewPlan, ProjectSetupSheet projectSetupSheet, Document doc, bool copyFromLinkedModel)
        {
            BeganPlacementAt = DateTime.Now;
            XYZ placementPoint = sourceViewPlan.TranslatedCenter();
            ElementId viewSheetId = new ElementId(projectSetupSheet.ViewSheetId);
            ElementId matchingViewportTypeId = GetViewportTypeId(sourceViewPlan, doc, copyFromLinkedModel);
            Viewport newViewport = Viewport.Create(doc, viewSheetId, newViewPlan.Id, placementPoint);
            ViewPortId = newViewport.Id.IntegerValue;
            newViewport.get_Parameter(BuiltInParameter.ELEM_TYPE_PARAM).Set(matchingViewportTypeId);

            FinishedPlacementAt = DateTime.Now;

            return newViewport;
        }

        /// <summary>
        /// Compares only X and Y of the new label outline with the source label outline shifted by
        /// SheetShift. The Z values are copied from the source points so they always agree.
        /// IsAlmostEqualTo allows a small tolerance.
        /// </summary>
        private bool LabelPlacementPerfect(SourceViewPlan sourceViewPlan, Viewport newViewport)
        {
            Outline newViewportOutline = newViewport.GetLabelOutline();
            XYZ maxPoint = (sourceViewPlan.ViewportLabelOutlineMax + sourceViewPlan.SheetShift);
            XYZ minPoint = (sourceViewPlan.ViewportLabelOutlineMin + sourceViewPlan.SheetShift);
            XYZ newViewportOutlineMaxPoint = new XYZ(newViewportOutline.MaximumPoint.X, newViewportOutline.MaximumPoint.Y, maxPoint.Z);
            XYZ newViewportOutlineMinPoint = new XYZ(newViewportOutline.MinimumPoint.X, newViewportOutline.MinimumPoint.Y, minPoint.Z);

            return maxPoint.IsAlmostEqualTo(newViewportOutlineMaxPoint) && minPoint.IsAlmostEqualTo(newViewportOutlineMinPoint);
        }

        /// <summary>
        /// Returns target minus actual for each corner, with Z always zero. If the target max is
        /// (1.00, 0.50) and the label max is (0.98, 0.50), maxAdjustment is (0.02, 0, 0).
        /// </summary>
        private (XYZ maxAdjustment, XYZ minAdjustment) GetLabelOutlineAdjustments(SourceViewPlan sourceViewPlan, Viewport newViewport)
        {
            Outline newViewportOutline = newViewport.GetLabelOutline();
            XYZ maxPoint = sourceViewPlan.ViewportLabelOutlineMax + sourceViewPlan.SheetShift;
            XYZ minPoint = sourceViewPlan.ViewportLabelOutlineMin + sourceViewPlan.SheetShift;
            XYZ newViewportOutlineMaxPoint = new XYZ(newViewportOutline.MaximumPoint.X, newViewportOutline.MaximumPoint.Y, maxPoint.Z);
            XYZ newViewportOutlineMinPoint = new XYZ(newViewportOutline.MinimumPoint.X, newViewportOutline.MinimumPoint.Y, minPoint.Z);

            XYZ maxAdjustment = maxPoint - newViewportOutlineMaxPoint;
            XYZ minAdjustment = minPoint - newViewportOutlineMinPoint;

            return (maxAdjustment, minAdjustment);
        }

        /// <summary>
        /// Measures the gap between the viewport box's max corner and the view outline's max
        /// corner, scales it by the view scale, and subtracts the expected translation plus the
        /// scaled sheet shift. The result is how far the placed view is from where the source puts
        /// it.
        /// </summary>
        private XYZ GetViewportNudge(Viewport viewport, ViewPlan view, SourceViewPlan sourceViewPlan, XYZ sheetShift)
        {
            (var translationVector, _) = sourceViewPlan.GetTranslationVector();
            double scale = Convert.ToDouble(view.Scale);
            XYZ newViewportOutlineMaxPoint = viewport.GetBoxOutline().MaximumPoint;
            XYZ newViewportOutlineMinPoint = viewport.GetBoxOutline().MinimumPoint;
            UV viewOutlineMaxPoint = view.Outline.Max;
            // Worked example: at scale 48, a box max X of 2.0 and an outline max U of 1.5 give 96
            // - 72 = 24.
            double xLocation = newViewportOutlineMaxPoint.X * scale - viewOutlineMaxPoint.U * scale;
            double yLocation = newViewportOutlineMaxPoint.Y * scale - viewOutlineMaxPoint.V * scale;
            XYZ viewplanCenter = new XYZ(xLocation, yLocation, 0);

            // Only the first value of GetTranslationVector is used. A zero result means no
            // correction is needed.
            return viewplanCenter - (translationVector + sheetShift * scale);
        }

        /// <summary>
        /// Returns a "Viewport" family type named "GaltaTo - No Title", creating it when absent.
        /// The new type is a copy of the first Viewport-family type, with its name set and "Show
        /// Title" set to 0.
        /// </summary>
        public ElementId GetBlankViewportTitleElementType(Document doc)
        {
            try
            {
                ElementType matchingElementType = new FilteredElementCollector(doc)
                        .OfClass(typeof(ElementType))
                        .Cast<ElementType>()
                        .Where(vp => vp.FamilyName == "Viewport")
                        .Where(et => et.Name == "GaltaTo - No Title")
                        .First();

                return matchingElementType.Id;
            }
            catch(InvalidOperationException)
            {
                // If the document has no Viewport-family type at all, First throws here and the
                // exception escapes.
                ElementType elementType = new FilteredElementCollector(doc)
                        .OfClass(typeof(ElementType))
                        .Cast<ElementType>()
                        .Where(vp => vp.FamilyName == "Viewport")
                        .ToList()
                        .First();

                List<ElementId> fromIds = new List<ElementId>();
                fromIds.Add(elementType.Id);
                CopyPasteOptions options = new CopyPasteOptions();
                // DupeNameHandler resolves the duplicate type name that copying a type within the
                // same document produces.
                options.SetDuplicateTypeNamesHandler(new Helpers.DupeNameHandler());
                // Copying within doc with a null transform duplicates the type, and First takes
                // the id of the single copy.
                ElementId eidNew = ElementTransformUtils.CopyElements(doc, fromIds, doc, null, options).First();
                ElementType ntype = doc.GetElement(eidNew) as ElementType;
                ntype.Name = "GaltaTo - No Title";
                IList<Parameter> viewportTitleAugment = ntype.GetParameters("Show Title");

                if (viewportTitleAugment.Any())
                {
                    Parameter p = viewportTitleAugment.First();
                    p.Set(0);
                }

                // Later calls find this type by name in the try block and do not copy it again.
                return eidNew;
            }
        }
    }
}
