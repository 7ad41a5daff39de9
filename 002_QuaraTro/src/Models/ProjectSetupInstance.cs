/*
 * Sets up a target Revit document from a source, which is either the same document or a linked
 * model. It copies or maps viewport title types, Area Plan view types, levels and room tag types,
 * creates plan view types and a blank plan template, and builds the sheets and plan views listed
 * in ProjectSetupSheets. ConfigureDocs sets SourceDoc and TargetDoc, which are never stored, so it
 * has to run before any method that reads them, including on an instance returned by GetLatest.
 * The Load and Create methods fill the map lists and view family type ids that later steps read.
 * Save writes the record to LiteDB, and the UpdateProgress methods write to a Heartbeat row
 * through OrmLite.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using QuaraTro.Helpers;
using LiteDB;
using ServiceStack.Data;
using ServiceStack.OrmLite;
using ElementId = Autodesk.Revit.DB.ElementId;
using ElementType = Autodesk.Revit.DB.ElementType;
using View = Autodesk.Revit.DB.View;
using ViewFamilyType = Autodesk.Revit.DB.ViewFamilyType;
using ViewPlan = Autodesk.Revit.DB.ViewPlan;
using ViewType = Autodesk.Revit.DB.ViewType;


namespace QuaraTro.Models
{
    public class ProjectSetupInstance
    {
        /// <summary>
        /// LiteDB key of the stored record. Its string form is also the key of the Heartbeat row,
        /// and GetLatest picks the record with the largest value.
        /// </summary>
        [BsonId] public ObjectId ProjectSetupInstanceId { get; set; }
        /// <summary>
        /// Compared with SourceRevitFile in SameDoc and ConfigureDocs. Equal paths mean the source
        /// is the target document itself, not a link.
        /// </summary>
        public string TargetRevitFile { get; set; }
        /// <summary>
        /// Matched against the PathName of each link document in ConfigureDocs to find the linked
        /// source model.
        /// </summary>
        public string SourceRevitFile { get; set; }

        /// <summary>
        /// Copied onto the map entries built by the Load methods and onto matched LevelMap entries.
        /// </summary>
        public string ProjectFingerprint { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }


        /// <summary>
        /// Integer element ids of RevitLinkType elements in TargetDoc, rebuilt into ElementIds by
        /// UnloadSourceModels and ReloadSourceModels.
        /// </summary>
        public List<int> LoadedRevitLinkTypes { get; set; }

        public List<ProjectSetupSheet> ProjectSetupSheets { get; set; }
        public List<ViewportTitleFamilyMap> ViewportTitleFamilyMaps { get; set; }
        public List<ViewTypeFamilyMap> ViewTypeFamilyMaps { get; set; }
        public List<LevelMap> LevelMaps { get; set; }
        /// <summary>
        /// These four hold integer ids of ViewFamilyTypes in TargetDoc. A value of 0 means none has
        /// been found or made yet, and CreateViewFamilyTypes tests each for &gt; 0 before creating
        /// any.
        /// </summary>
        public int AreaPlanViewFamilyTypeId { get; set; }
        public int FloorPlanViewFamilyTypeId { get; set; }
        public int ReflectedCeilingPlanViewFamilyTypeId { get; set; }
        public int StructuralPlanViewFamilyTypeId { get; set; }

        /// <summary>
        /// Set by ConfigureDocs when the source and target files are the same. The title-type and
        /// room-tag steps then skip copying.
        /// </summary>
        public bool IsInternal { get; set; }

        public bool LoadRoomTagFamilies { get; set; }
        public bool CopyFromLinkedModel { get; set; }
        public bool LinkedModelIsTranslated { get; set; }

        /// <summary>
        /// Live Revit documents can't be serialized, so both are ignored by LiteDB and must be set
        /// again by ConfigureDocs after loading.
        /// </summary>
        [BsonIgnore] public Document SourceDoc { get; set; }
        [BsonIgnore] public Document TargetDoc { get; set; }

        /// <summary>
        /// Set only when the source is a linked model. In the same-document case it keeps whatever
        /// value it had.
        /// </summary>
        [BsonIgnore] public RevitLinkType RevitLinkInstanceType { get; set; }

        /// <summary>
        /// Passed into ProjectSetupViewPlan.Create so view creation knows whether source and target
        /// are one document.
        /// </summary>
        [BsonIgnore] private bool SameDoc => TargetRevitFile == SourceRevitFile;


        /// <summary>
        /// CreatedAt uses local time. UpdatedAt stays default until the first Save.
        /// </summary>
        public ProjectSetupInstance()
        {
            CreatedAt = DateTime.Now;
        }

        public async Task SendLogEntry()
        {
            await UsageLogEntry.Send(this);
        }

        /// <summary>
        /// For each sheet, finds the sheet with the same SheetNumber in SourceDoc and has it copy
        /// its title block into TargetDoc. First throws InvalidOperationException when no source
        /// sheet matches. The record is saved once, after all sheets.
        /// </summary>
        public void CopyTitleBlocks()
        {
            foreach (var sheet in ProjectSetupSheets)
            {
                var sourceViewSheet = new FilteredElementCollector(SourceDoc)
                    .OfClass(typeof(ViewSheet))
                    .Cast<ViewSheet>()
                    .First(vs => vs.SheetNumber ==
                                 sheet.SourceViewSheet.SheetNumber);

                sheet.SourceViewSheet
                    .CopySourceTitleblock(SourceDoc, TargetDoc, sourceViewSheet);
            }

            Save();
        }

        public void UnloadSourceModels()
        {
            // An empty list returns early. The loop would do nothing on empty input anyway.
            if (!LoadedRevitLinkTypes.Any())
                return;
            foreach (var link in LoadedRevitLinkTypes)
            {
                var elementId = new ElementId(link);
                // Only links that are currently loaded are unloaded. ReloadSourceModels later
                // reloads the ones found unloaded.
                if (RevitLinkType.IsLoaded(TargetDoc, elementId))
                {
                    var linkType = TargetDoc.GetElement(elementId) as RevitLinkType;

                    linkType.Unload(null);
                }
            }
        }

        /// <summary>
        /// Reverses UnloadSourceModels. Links that are already loaded are skipped, so calling this
        /// twice loads each link at most once.
        /// </summary>
        public void ReloadSourceModels()
        {
            if (!LoadedRevitLinkTypes.Any())
                return;

            foreach (var link in LoadedRevitLinkTypes)
            {
                var elementId = new ElementId(link);
                if (RevitLinkType.IsLoaded(TargetDoc, elementId))
                {
                    continue;
                }

                var linkType = TargetDoc.GetElement(elementId) as RevitLinkType;
                linkType.Load();
            }
        }

        public void CreateViews()
        {
            // Total number of plan views about to be made, taken across all sheets and source
            // plans, used as the divisor for the progress percentage.
            var viewPlanCount = ProjectSetupSheets.Select(pss => pss.SourceViewSheet)
                .SelectMany(svs => svs.SourceViewPlans)
                .SelectMany(svp => svp.ProjectSetupViewPlans).ToList().Count;
            int viewPlansDone = 0;

            foreach (var sheet in ProjectSetupSheets)
            {
                foreach (var sourceViewPlan in sheet.SourceViewSheet.SourceViewPlans)
                {
                    foreach (var projectSetupViewPlan in sourceViewPlan.ProjectSetupViewPlans)
                    {
                        // Create returns the title used in the progress message. The counter goes
                        // up only after the view is made.
                        var title = projectSetupViewPlan.Create(sourceViewPlan,
                            sheet, TargetDoc, SameDoc, CopyFromLinkedModel);
                        viewPlansDone++;
                        var stepName = $"Creating view: {title}";
                        // Integer math maps progress into the range 10 to 95. With 4 views: 1*85/4
                        // = 21, so 31 after the first view, and 4*85/4 = 85, so 95 after the last.
                        // When the count is 0 the loop body never runs, so there is no division by
                        // zero.
                        var percentComplete = (viewPlansDone * 85) / viewPlanCount + 10;
                        UpdateProgress(stepName, percentComplete);
                    }
                }
            }
        }

        /// <summary>
        /// Opens a new Heartbeat connection per call and updates only the CurrentStep column of
        /// rows keyed by this record's id string. PercentComplete keeps its last value.
        /// </summary>
        public void UpdateProgress(string currentStep)
        {
            using (var dbConnection = AppBar.HeartbeatDbFactory.Open())
            {
                dbConnection.UpdateOnly(() => new Heartbeat()
                {
                    CurrentStep = currentStep
                }, where: h => h.ProjectSetupInstanceId == ProjectSetupInstanceId.ToString());
            }
        }
        /// <summary>
        /// Same as the one-argument overload, but also writes PercentComplete in the same update.
        /// </summary>
        public void UpdateProgress(string currentStep, int percentComplete)
        {
            using (var dbConnection = AppBar.HeartbeatDbFactory.Open())
            {
                dbConnection.UpdateOnly(() => new Heartbeat()
                {
                    CurrentStep = currentStep,
                    PercentComplete = percentComplete
                }, where: h => h.ProjectSetupInstanceId == ProjectSetupInstanceId.ToString());
            }
        }
        /// <summary>
        /// Final heartbeat update: sets the step text, 100 percent and the Completed flag together.
        /// </summary>
        public void UpdateProgressComplete()
        {
            using (var dbConnection = AppBar.HeartbeatDbFactory.Open())
            {
                dbConnection.UpdateOnly(() => new Heartbeat()
                {
                    CurrentStep = "Setup Complete!",
                    PercentComplete = 100,
                    Completed = true
                }, where: h => h.ProjectSetupInstanceId == ProjectSetupInstanceId.ToString());
            }
        }

        /// <summary>
        /// Returns the id of the "GaltaTo - No Title" type in the Viewport family, creating it when
        /// missing. The lookup's First throws InvalidOperationException when no such type exists,
        /// and that exception is what leads into the creating branch.
        /// </summary>
        public ElementId GetBlankViewportTitleElementType()
        {
            try
            {
                var emptyViewportTitleFamilyType = new FilteredElementCollector(TargetDoc)
                    .OfClass(typeof(ElementType))
                    .Cast<ElementType>()
                    .Where(vp => vp.FamilyName == "Viewport")
                    .Where(et => et.Name == "GaltaTo - No Title")
                    .First();

                return emptyViewportTitleFamilyType.Id;
            }
            catch (System.InvalidOperationException)
            {
                // Creates the type by copying the first Viewport type within TargetDoc itself. If
                // TargetDoc has no Viewport types at all, this First throws and the exception
                // leaves the method.
                var noTitleReceipe = new FilteredElementCollector(TargetDoc)
                    .OfClass(typeof(ElementType))
                    .Cast<ElementType>()
                    .Where(vp => vp.FamilyName == "Viewport").ToList().First();

                var targetIds = new List<ElementId>();
                targetIds.Add(noTitleReceipe.Id);
                var copyPasteOptions = new CopyPasteOptions();
                copyPasteOptions.SetDuplicateTypeNamesHandler(new DupeNameHandler());
                var newElementId = ElementTransformUtils
                    .CopyElements(TargetDoc, targetIds, TargetDoc, null, copyPasteOptions).First();
                var newNoTitleFamily = TargetDoc.GetElement(newElementId) as ElementType;
                // The copy is renamed and its Show Title value set to 0. The next lookup then
                // finds it by name and returns it without copying again.
                newNoTitleFamily.Name = "GaltaTo - No Title";
                IList<Parameter> titleProperty = newNoTitleFamily.GetParameters("Show Title");
                if (titleProperty.Any())
                {
                    var title = titleProperty.First();
                    title.Set(0);
                }

                return newElementId;
            }
        }

        /// <summary>
        /// Rebuilds ViewportTitleFamilyMaps from scratch on every call. Each map entry pairs a
        /// source Viewport type with the type used in TargetDoc and records that type's Show Title
        /// value. A value of 2 is changed to 1 here and put back by ResetShowTitleProperties, so
        /// the recorded ShowTitle is the only place the original value is kept.
        /// </summary>
        public void LoadViewportTitleElementTypes()
        {
            ViewportTitleFamilyMaps = new List<ViewportTitleFamilyMap>();

            // Source and target are one document, so each type maps to itself by id and nothing is
            // copied or renamed.
            if (IsInternal)
            {
                var sourceTitleTypes = new FilteredElementCollector(SourceDoc)
                    .OfClass(typeof(ElementType))
                    .Cast<ElementType>()
                    .Where(vp => vp.FamilyName == "Viewport").ToList();

                foreach (var sourceTitle in sourceTitleTypes)
                {
                    var viewportTitleFamilyMap = new ViewportTitleFamilyMap();
                    viewportTitleFamilyMap.ProjectFingerprint = ProjectFingerprint;
                    viewportTitleFamilyMap.SourceFamilyId = sourceTitle.Id.IntegerValue;
                    viewportTitleFamilyMap.TargetFamilyId = sourceTitle.Id.IntegerValue;
                    viewportTitleFamilyMap.SourceFamilyName = sourceTitle.Name;

                    IList<Parameter> titleProperty = sourceTitle.GetParameters("Show Title");
                    if (titleProperty.Any())
                    {
                        var title = titleProperty.First();
                        viewportTitleFamilyMap.ShowTitle = title.AsInteger();
                        if (title.AsInteger() == 2)
                        {
                            title.Set(1);
                        }
                    }

                    ViewportTitleFamilyMaps.Add(viewportTitleFamilyMap);
                }

                return;
            }


            // Both lists are read once, before the loop. Renames made inside the loop act on these
            // same element objects.
            var sourceViewportTitleFamilys = new FilteredElementCollector(SourceDoc)
                .OfClass(typeof(ElementType))
                .Cast<ElementType>()
                .Where(vp => vp.FamilyName == "Viewport").ToList();

            var targetViewportTitleFamilys = new FilteredElementCollector(TargetDoc)
                .OfClass(typeof(ElementType))
                .Cast<ElementType>()
                .Where(vp => vp.FamilyName == "Viewport").ToList();

            foreach (var sourceFamily in sourceViewportTitleFamilys)
            {
                ViewportTitleFamilyMap viewportTitleFamilyMap = new ViewportTitleFamilyMap();
                viewportTitleFamilyMap.ProjectFingerprint = ProjectFingerprint;
                viewportTitleFamilyMap.SourceFamilyId = sourceFamily.Id.IntegerValue;
                viewportTitleFamilyMap.SourceFamilyName = $"{sourceFamily.Name} (Imported)";


                // A type named "<source name> (Imported)" already in the target means an earlier
                // run copied it. It is reused, and its own Show Title value is recorded.
                if (targetViewportTitleFamilys.Select(x => x.Name).Contains($"{sourceFamily.Name} (Imported)"))
                {
                    var targetHasImported = targetViewportTitleFamilys.First(x =>
                        x.Name == $"{sourceFamily.Name} (Imported)");
                    viewportTitleFamilyMap.TargetFamilyId = targetHasImported.Id.IntegerValue;
                    IList<Parameter> titleProperty = targetHasImported.GetParameters("Show Title");
                    if (titleProperty.Any())
                    {
                        var title = titleProperty.First();
                        viewportTitleFamilyMap.ShowTitle = title.AsInteger();
                        if (title.AsInteger() == 2)
                        {
                            title.Set(1);
                        }
                    }

                    ViewportTitleFamilyMaps.Add(viewportTitleFamilyMap);
                    continue;
                }


                // Renames an existing target type that has the source's exact name to "<name>
                // (Original)" so the copied type doesn't clash with it. For example, target "Title
                // Line" becomes "Title Line (Original)" and the copy becomes "Title Line
                // (Imported)".
                if (targetViewportTitleFamilys.Select(x => x.Name).Contains($"{sourceFamily.Name}"))
                {
                    var foundExisting = targetViewportTitleFamilys.First(x => x.Name == $"{sourceFamily.Name}");
                    foundExisting.Name = $"{foundExisting.Name} (Original)";
                }


                var idList = new List<ElementId>();
                idList.Add(sourceFamily.Id);
                var copyPasteOptions = new CopyPasteOptions();
                copyPasteOptions.SetDuplicateTypeNamesHandler(new DupeNameHandler());
                // Copies the source type into TargetDoc with no transform and takes the single new
                // id.
                var newElementId = ElementTransformUtils.CopyElements(SourceDoc, idList, TargetDoc, null, copyPasteOptions)
                    .First();
                var duplicatedTitle = TargetDoc.GetElement(newElementId) as ElementType;
                // The suffix is what the reuse check above looks for on later runs.
                duplicatedTitle.Name = $"{duplicatedTitle.Name} (Imported)";

                IList<Parameter> titleProperty1 = duplicatedTitle.GetParameters("Show Title");
                if (titleProperty1.Any())
                {
                    var title = titleProperty1.First();
                    viewportTitleFamilyMap.ShowTitle = title.AsInteger();
                    if (title.AsInteger() == 2)
                    {
                        title.Set(1);
                    }
                }

                viewportTitleFamilyMap.TargetFamilyId = newElementId.IntegerValue;
                ViewportTitleFamilyMaps.Add(viewportTitleFamilyMap);
            }
        }


        /// <summary>
        /// Rebuilds ViewTypeFamilyMaps from the Area Plan family types in SourceDoc. A type with
        /// the same exact name in TargetDoc is reused. Otherwise the source type is copied across
        /// without renaming. CreateProjectSetupViewPlansForCopy reads these maps for area plans.
        /// </summary>
        public void LoadViewFamilyTypes()
        {
            ViewTypeFamilyMaps = new List<ViewTypeFamilyMap>();

            var sourceAreaPlanFamilys = new FilteredElementCollector(SourceDoc)
                .OfClass(typeof(ElementType))
                .Cast<ElementType>()
                .Where(vt => vt.FamilyName == "Area Plan").ToList();

            var targetAreaPlanFamilys = new FilteredElementCollector(TargetDoc)
                .OfClass(typeof(ElementType))
                .Cast<ElementType>()
                .Where(vt => vt.FamilyName == "Area Plan").ToList();

            foreach (var sourceViewType in sourceAreaPlanFamilys)
            {
                var viewTypeFamilyMap = new ViewTypeFamilyMap();
                viewTypeFamilyMap.ProjectFingerprint = ProjectFingerprint;
                viewTypeFamilyMap.SourceFamilyId = sourceViewType.Id.IntegerValue;
                viewTypeFamilyMap.SourceTypeName = sourceViewType.Name;


                var foundExistingTarget = targetAreaPlanFamilys.Where(x => x.Name == sourceViewType.Name).ToList();
                if (foundExistingTarget.Any())
                {
                    viewTypeFamilyMap.TargetFamilyId = foundExistingTarget.First().Id.IntegerValue;
                    ViewTypeFamilyMaps.Add(viewTypeFamilyMap);
                    continue;
                }


                var idList = new List<ElementId>();
                idList.Add(sourceViewType.Id);
                var copyPasteOptions = new CopyPasteOptions();
                copyPasteOptions.SetDuplicateTypeNamesHandler(new DupeNameHandler());
                var newElementId = ElementTransformUtils.CopyElements(SourceDoc, idList, TargetDoc, null, copyPasteOptions)
                    .First();
                viewTypeFamilyMap.TargetFamilyId = newElementId.IntegerValue;
                ViewTypeFamilyMaps.Add(viewTypeFamilyMap);
            }
        }

        /// <summary>
        /// Puts Show Title back to 2 on each target type whose recorded value was 2, undoing the
        /// change made in LoadViewportTitleElementTypes. It only has effect after that method has
        /// filled ViewportTitleFamilyMaps. Types recorded with other values are left as they are.
        /// </summary>
        public void ResetShowTitleProperties()
        {
            foreach (var viewportTitleFamilymap in ViewportTitleFamilyMaps)
            {
                if (viewportTitleFamilymap.ShowTitle == 2)
                {
                    var targetVpTile = TargetDoc.GetElement(new ElementId(viewportTitleFamilymap.TargetFamilyId)) as ElementType;
                    IList<Parameter> titleProperty = targetVpTile.GetParameters("Show Title");
                    if (titleProperty.Any())
                    {
                        var title = titleProperty.First();
                        title.Set(2);
                    }
                }
            }
        }

        /// <summary>
        /// Builds LevelMaps by level name. A target level with the same name is reused. Otherwise a
        /// new level is made at the source level's Elevation and given the same name, for example
        /// source "Level 2" at 3000 with no "Level 2" in the target gives a new "Level 2" at 3000.
        /// </summary>
        public void DuplicateLevels()
        {
            // When both documents have the same path, nothing is created and LevelMaps is left
            // unchanged.
            if (SourceDoc.PathName == TargetDoc.PathName)
                return;

            var targetLevels = new FilteredElementCollector(TargetDoc)
                .OfClass(typeof(Level))
                .Cast<Level>().ToList();

            var sourceLevels = new FilteredElementCollector(SourceDoc)
                .OfClass(typeof(Level))
                .Cast<Level>().ToList();

            LevelMaps = new List<LevelMap>();

            foreach (var level in sourceLevels)
            {
                if (targetLevels.Any(x => x.Name == level.Name))
                {
                    var foundLevel = targetLevels.First(l => l.Name == level.Name);
                    var levelMap = new LevelMap()
                    {
                        SourceLevelId = level.Id.IntegerValue,
                        SourceLevelName = level.Name,
                        TargetLevelId = foundLevel.Id.IntegerValue,
                        TargetLevelName = foundLevel.Name,
                        ProjectFingerprint = ProjectFingerprint
                    };
                    LevelMaps.Add(levelMap);
                    continue;
                }

                var newTargetLevel = Level.Create(TargetDoc, level.Elevation);
                newTargetLevel.Name = level.Name;
                var newlevelMap = new LevelMap()
                {
                    SourceLevelId = level.Id.IntegerValue,
                    SourceLevelName = level.Name,
                    TargetLevelId = newTargetLevel.Id.IntegerValue,
                    TargetLevelName = newTargetLevel.Name,
                };
                LevelMaps.Add(newlevelMap);
            }
        }

        /// <summary>
        /// Gives each source plan exactly one target plan, chosen by the source view's ViewType:
        /// floor and ceiling plans use the stored type ids, and area plans use the
        /// ViewTypeFamilyMaps entry for the source view type. Source views of any other type get an
        /// empty list. This method does not save.
        /// </summary>
        public void CreateProjectSetupViewPlansForCopy()
        {
            foreach (var sheet in ProjectSetupSheets)
            {
                foreach (var sourceViewPlan in sheet.SourceViewSheet.SourceViewPlans)
                {
                    sourceViewPlan.ProjectSetupViewPlans = new List<ProjectSetupViewPlan>();
                    if (sourceViewPlan.ViewType == ViewType.FloorPlan)
                    {
                        var projectSetupViewPlan = new ProjectSetupViewPlan()
                        {
                            PlanTypeId = FloorPlanViewFamilyTypeId,
                            ViewPlanType = ProjectSetupViewPlan.ViewPlanTypes.FloorPlan,
                            DetailNumber = sourceViewPlan.DetailNumber,
                        };

                        sourceViewPlan.ProjectSetupViewPlans.Add(projectSetupViewPlan);
                    }

                    if (sourceViewPlan.ViewType == ViewType.CeilingPlan)
                    {
                        var projectSetupViewPlan = new ProjectSetupViewPlan()
                        {
                            PlanTypeId = ReflectedCeilingPlanViewFamilyTypeId,
                            ViewPlanType = ProjectSetupViewPlan.ViewPlanTypes.ReflectedCeilingPlan,
                            DetailNumber = sourceViewPlan.DetailNumber,
                        };

                        sourceViewPlan.ProjectSetupViewPlans.Add(projectSetupViewPlan);
                    }

                    if (sourceViewPlan.ViewType == ViewType.AreaPlan)
                    {
                        // First throws InvalidOperationException when LoadViewFamilyTypes produced
                        // no map for this source view type, so that step has to run first.
                        var viewTypeId = ViewTypeFamilyMaps.First(x =>
                            x.SourceFamilyId == sourceViewPlan.ViewTypeFamilyId).TargetFamilyId;

                        var projectSetupViewPlan = new ProjectSetupViewPlan()
                        {
                            PlanTypeId = viewTypeId,
                            ViewPlanType = ProjectSetupViewPlan.ViewPlanTypes.AreaPlan,
                            DetailNumber = sourceViewPlan.DetailNumber,
                        };

                        sourceViewPlan.ProjectSetupViewPlans.Add(projectSetupViewPlan);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the planned target views for every source plan from the sheet's flags. The
        /// checks run in order: the area plan flag wins over everything, then the structural plan
        /// flag. Then a view whose name contains "site" or "roof" in any case gets a single floor
        /// plan. Otherwise a ceiling plan and/or a floor plan is added. A sheet with none of these
        /// flags set leaves the list empty. The result is saved.
        /// </summary>
        public void CreateProjectSetupViewPlans()
        {
            foreach (var sheet in ProjectSetupSheets)
            {
                foreach (var sourceViewPlan in sheet.SourceViewSheet.SourceViewPlans)
                {
                    sourceViewPlan.ProjectSetupViewPlans = new List<ProjectSetupViewPlan>();

                    if (sheet.AreaPlan)
                    {
                        var projectSetupViewPlan = new ProjectSetupViewPlan()
                        {
                            PlanTypeId = AreaPlanViewFamilyTypeId,
                            ViewPlanType = ProjectSetupViewPlan.ViewPlanTypes.AreaPlan,
                            DetailNumber = sourceViewPlan.DetailNumber,
                            HideViweportTitle = sheet.HideAreaPlanViewTitle
                        };

                        sourceViewPlan.ProjectSetupViewPlans.Add(projectSetupViewPlan);
                        continue;
                    }

                    if (sheet.StructuralPlan)
                    {
                        var projectSetupViewPlan = new ProjectSetupViewPlan()
                        {
                            PlanTypeId = StructuralPlanViewFamilyTypeId,
                            ViewPlanType = ProjectSetupViewPlan.ViewPlanTypes.StructuralPlan,
                            DetailNumber = sourceViewPlan.DetailNumber,
                            HideViweportTitle = sheet.HideStructuralPlanViewTitle
                        };

                        sourceViewPlan.ProjectSetupViewPlans.Add(projectSetupViewPlan);
                        continue;
                    }

                    // ToLower makes the name test case-insensitive, so "Roof Plan" and "SITE" both
                    // match.
                    if (sourceViewPlan.Name.ToLower().Contains("site") || sourceViewPlan.Name.ToLower().Contains("roof"))
                    {
                        var projectSetupViewPlan = new ProjectSetupViewPlan()
                        {
                            PlanTypeId = FloorPlanViewFamilyTypeId,
                            ViewPlanType = ProjectSetupViewPlan.ViewPlanTypes.FloorPlan,
                            DetailNumber = sourceViewPlan.DetailNumber
                        };
                        // A site or roof view hides its title when either the floor or the ceiling
                        // title flag is set on the sheet.
                        if (sheet.HideFloorPlanViewTitle || sheet.HideReflectedCeilingPlanViewTitle)
                        {
                            projectSetupViewPlan.HideViweportTitle = true;
                        }

                        sourceViewPlan.ProjectSetupViewPlans.Add(projectSetupViewPlan);
                    }
                    else
                    {
                        if (sheet.ReflectedCeilingPlan)
                        {
                            var projectSetupViewPlan = new ProjectSetupViewPlan()
                            {
                                PlanTypeId = ReflectedCeilingPlanViewFamilyTypeId,
                                ViewPlanType = ProjectSetupViewPlan.ViewPlanTypes.ReflectedCeilingPlan,
                                DetailNumber = sourceViewPlan.DetailNumber,
                                HideViweportTitle = sheet.HideReflectedCeilingPlanViewTitle
                            };
                            // When a sheet has both plan kinds, the ceiling plan's detail number
                            // gets a "10" prefix to keep it apart from the floor plan. Detail
                            // number "3" gives "103" for the ceiling plan and "3" for the floor
                            // plan.
                            if (sheet.FloorPlan)
                            {
                                projectSetupViewPlan.DetailNumber = $"10{sourceViewPlan.DetailNumber}";
                            }

                            sourceViewPlan.ProjectSetupViewPlans.Add(projectSetupViewPlan);
                        }

                        if (sheet.FloorPlan)
                        {
                            var projectSetupViewPlan = new ProjectSetupViewPlan()
                            {
                                PlanTypeId = FloorPlanViewFamilyTypeId,
                                ViewPlanType = ProjectSetupViewPlan.ViewPlanTypes.FloorPlan,
                                DetailNumber = sourceViewPlan.DetailNumber,
                                HideViweportTitle = sheet.HideFloorPlanViewTitle
                            };

                            sourceViewPlan.ProjectSetupViewPlans.Add(projectSetupViewPlan);
                        }
                    }
                }
            }

            Save();
        }

        /// <summary>
        /// Creates each sheet in TargetDoc, reports it as the current step without changing the
        /// percentage, and saves after every sheet so the stored record tracks progress sheet by
        /// sheet.
        /// </summary>
        public void CreateSheets()
        {
            foreach (var projectSetupSheet in ProjectSetupSheets)
            {
                var (title, number) = projectSetupSheet.CreateSheet(TargetDoc);

                UpdateProgress($"Creating sheet: {title} | {number}");
                Save();
            }
        }
        /// <summary>
        /// Same flow as CreateSheets, but each sheet is built through CopyCreateSheet.
        /// </summary>
        public void CopyCreateSheets()
        {
            foreach (var projectSetupSheet in ProjectSetupSheets)
            {
                var (title, number) = projectSetupSheet.CopyCreateSheet(TargetDoc);

                UpdateProgress($"Creating sheet: {title} | {number}");
                Save();
            }
        }

        /// <summary>
        /// Opens the database for each call and stamps UpdatedAt before writing. LiteDB's Update
        /// replaces the stored document with the same id and does not insert, so the record must
        /// already exist in the collection.
        /// </summary>
        public void Save()
        {
            using (var db = new LiteDatabase(AppBar.DbConn))
            {
                var projectSetupInstanceCollection = db.GetCollection<ProjectSetupInstance>();
                UpdatedAt = DateTime.Now;
                projectSetupInstanceCollection.Update(this);
            }
        }

        /// <summary>
        /// IsInternal is cleared first so a reused instance can't keep a stale value. For matching
        /// file paths, both documents point at targetDoc.
        /// </summary>
        public void ConfigureDocs(Document targetDoc)
        {
            IsInternal = false;
            TargetDoc = targetDoc;
            if (SourceRevitFile == TargetRevitFile)
            {
                SourceDoc = targetDoc;
                IsInternal = true;
                return;
            }

            // Finds the link whose loaded document has the path SourceRevitFile. First throws
            // InvalidOperationException when no link matches.
            var revitLinkInstance = RevitHelpers.LoadLinkedRevitModels(targetDoc).Where(l =>
                l.GetLinkDocument().PathName == SourceRevitFile).First();

            SourceDoc = revitLinkInstance.GetLinkDocument();
            RevitLinkInstanceType = TargetDoc.GetElement(revitLinkInstance.GetTypeId()) as RevitLinkType;
        }

        /// <summary>
        /// Runs the preparation steps in a fixed order. The blank title type's id is discarded
        /// here. The call only makes sure the type exists in TargetDoc.
        /// </summary>
        public void LoadFamiliesAndLevels()
        {
            LoadViewportTitleElementTypes();
            LoadViewFamilyTypes();
            GetBlankViewportTitleElementType();
            CopyRoomTagFamilies();
            DuplicateLevels();
        }

        /// <summary>
        /// Each source sheet loads its own data from SourceDoc and gets this instance as context.
        /// The record is saved once at the end.
        /// </summary>
        public void LoadSourceData()
        {
            foreach (var sourceViewSheet in ProjectSetupSheets.Select(p => p.SourceViewSheet))
            {
                sourceViewSheet.LoadSourceData(SourceDoc, this);
            }

            Save();
        }

        /// <summary>
        /// LiteDB ObjectIds begin with a creation timestamp, so the largest id in the collection is
        /// the most recently created record. The database is closed before return, and the returned
        /// object has no documents set until ConfigureDocs runs.
        /// </summary>
        public static ProjectSetupInstance GetLatest()
        {
            using (var db = new LiteDatabase(AppBar.DbConn))
            {
                var projectSetupInstanceCollection = db.GetCollection<ProjectSetupInstance>();
                var latestInstance = projectSetupInstanceCollection.Query().Where(psi => psi.ProjectSetupInstanceId ==
                                                                              projectSetupInstanceCollection.Max()
                                                                                  .AsObjectId)
                    .First();

                return latestInstance;
            }
        }

        /// <summary>
        /// Fills the four plan view family type ids used when building plan views. It first takes
        /// any type whose name contains the matching "GaltaTo ..." text, and returns when all four
        /// are found. Otherwise each of the four is duplicated from a base type under its fixed
        /// name, including those already found. The floor, ceiling and area plan copies also get
        /// the blank plan template as their default.
        /// </summary>
        public void CreateViewFamilyTypes()
        {
            var areaPlan = new FilteredElementCollector(TargetDoc)
                .OfClass(typeof(ViewFamilyType))
                .Where(x => x.Name.Contains("GaltaTo Area Plan"))
                .Cast<ViewFamilyType>()
                .ToList();

            if (areaPlan.Any())
            {
                AreaPlanViewFamilyTypeId = areaPlan.First().Id.IntegerValue;
            }

            var ceiling = new FilteredElementCollector(TargetDoc)
                .OfClass(typeof(ViewFamilyType))
                .Where(x => x.Name.Contains("GaltaTo Ceiling Plan"))
                .Cast<ViewFamilyType>()
                .ToList();

            if (ceiling.Any())
            {
                ReflectedCeilingPlanViewFamilyTypeId = ceiling.First().Id.IntegerValue;
            }

            var floor = new FilteredElementCollector(TargetDoc)
                .OfClass(typeof(ViewFamilyType))
                .Where(x => x.Name.Contains("GaltaTo Floor Plan"))
                .Cast<ViewFamilyType>()
                .ToList();

            if (floor.Any())
            {
                FloorPlanViewFamilyTypeId = floor.First().Id.IntegerValue;
            }

            var structural = new FilteredElementCollector(TargetDoc)
                .OfClass(typeof(ViewFamilyType))
                .Where(x => x.Name.Contains("GaltaTo Structural Plan"))
                .Cast<ViewFamilyType>()
                .ToList();

            if (structural.Any())
            {
                StructuralPlanViewFamilyTypeId = structural.First().Id.IntegerValue;
            }

            // All four ids already point at existing types, so no template or duplicate is needed.
            if (FloorPlanViewFamilyTypeId > 0 &&
                ReflectedCeilingPlanViewFamilyTypeId > 0 &&
                AreaPlanViewFamilyTypeId > 0 &&
                StructuralPlanViewFamilyTypeId > 0
            )
            {
                return;
            }

            // Made or found once and shared by the floor, ceiling and area plan types below.
            var template = GetOrCreateBlankViewPlanTemplate();

            // The base type is the first one whose family name contains both "Ceiling" and "Plan".
            // First throws InvalidOperationException when none does.
            var viewFamilyType = new FilteredElementCollector(TargetDoc)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .Where(x => x.FamilyName.Contains("Ceiling") & x.FamilyName.Contains("Plan"))
                .First();

            try
            {
                // Duplicate throws ArgumentException when the name is already taken. The catch
                // then keeps the type of that name found above, or else falls back to the type
                // that was being duplicated.
                if (viewFamilyType.Duplicate("GaltaTo Ceiling Plan") is ViewFamilyType duplicatedViewFamilyType)
                {
                    duplicatedViewFamilyType.DefaultTemplateId = template.Id;
                    ReflectedCeilingPlanViewFamilyTypeId = duplicatedViewFamilyType.Id.IntegerValue;
                }
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
                if (ReflectedCeilingPlanViewFamilyTypeId == 0)
                    ReflectedCeilingPlanViewFamilyTypeId = viewFamilyType.Id.IntegerValue;
            }

            var floorplanViewFamilyType = new FilteredElementCollector(TargetDoc)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .Where(x => x.FamilyName.Contains("Floor") & x.FamilyName.Contains("Plan"))
                .First();

            try
            {
                // A type found above under a longer name, such as "GaltaTo Floor Plan 2", leaves
                // the exact name free. The duplicate then succeeds and its id replaces the one
                // found by name.
                if (floorplanViewFamilyType.Duplicate("GaltaTo Floor Plan") is ViewFamilyType duplicatedViewFamilyType)
                {
                    duplicatedViewFamilyType.DefaultTemplateId = template.Id;
                    FloorPlanViewFamilyTypeId = duplicatedViewFamilyType.Id.IntegerValue;
                }
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
                if (FloorPlanViewFamilyTypeId == 0)
                    FloorPlanViewFamilyTypeId = floorplanViewFamilyType.Id.IntegerValue;
            }

            // The area plan type is duplicated from the first type whose family name contains
            // "Floor", not from an Area Plan family.
            var viewPlanViewFamilyType = new FilteredElementCollector(TargetDoc)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .Where(x => x.FamilyName.Contains("Floor"))
                .First();

            try
            {
                if (viewPlanViewFamilyType.Duplicate("GaltaTo Area Plan") is ViewFamilyType duplicatedViewFamilyType)
                {
                    duplicatedViewFamilyType.DefaultTemplateId = template.Id;
                    AreaPlanViewFamilyTypeId = duplicatedViewFamilyType.Id.IntegerValue;
                }
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
                if (AreaPlanViewFamilyTypeId == 0)
                    AreaPlanViewFamilyTypeId = viewPlanViewFamilyType.Id.IntegerValue;
            }

            var structuralPlanView = new FilteredElementCollector(TargetDoc)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .Where(x => x.FamilyName.Contains("Structural Plan"))
                .First();

            try
            {
                // The structural copy gets no default template. If Duplicate yields something that
                // is not a ViewFamilyType, the base type's id is used.
                if (structuralPlanView.Duplicate("GaltaTo Structural Plan") is ViewFamilyType duplicatedViewFamilyType)
                {
                    StructuralPlanViewFamilyTypeId = duplicatedViewFamilyType.Id.IntegerValue;
                }
                else
                {
                    StructuralPlanViewFamilyTypeId = structuralPlanView.Id.IntegerValue;
                }
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
                if (StructuralPlanViewFamilyTypeId == 0)
                    StructuralPlanViewFamilyTypeId = structuralPlanView.Id.IntegerValue;
            }
        }

        /// <summary>
        /// Used on Revit 2019. Reuses the template named "GaltaTo ViewPlan Template" if one exists.
        /// Otherwise it duplicates the first plan template in TargetDoc, and First throws when
        /// there is none.
        /// </summary>
        public ViewPlan GetOrCreateBlankViewPlanTemplate2019()
        {
            var existingPlanTemplate = new FilteredElementCollector(TargetDoc).OfClass(typeof(ViewPlan))
                .Cast<ViewPlan>().Where(vp => vp.Name == "GaltaTo ViewPlan Template").ToList();


            if (existingPlanTemplate.Any())
            {
                return existingPlanTemplate.First();
            }

            var viewPlan = new FilteredElementCollector(TargetDoc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                .Where(vp => vp.IsTemplate).First();
            var duplicatedElementId = viewPlan.Duplicate(ViewDuplicateOption.Duplicate);
            var newViewPlan = TargetDoc.GetElement(duplicatedElementId) as ViewPlan;

            newViewPlan.Name = "GaltaTo ViewPlan Template";

            // Marking every parameter the template lists as non-controlled leaves the template
            // controlling nothing, so applying it does not change views.
            var templateParameterIds = newViewPlan.GetTemplateParameterIds();
            newViewPlan.SetNonControlledTemplateParameterIds(templateParameterIds);

            return newViewPlan;
        }

        /// <summary>
        /// Returns the shared "GaltaTo ViewPlan Template", making it on first use. On Revit 2019
        /// the separate 2019 method is used instead. Any other version builds the template with
        /// CreateViewTemplate.
        /// </summary>
        public ViewPlan GetOrCreateBlankViewPlanTemplate()
        {
            if (AppBar.RevitVersion == RevitVersionEnum.Nineteen)
            {
                return GetOrCreateBlankViewPlanTemplate2019();
            }

            var existingPlanTemplate = new FilteredElementCollector(TargetDoc).OfClass(typeof(ViewPlan))
                .Cast<ViewPlan>().Where(vp => vp.Name == "GaltaTo ViewPlan Template").ToList();


            if (existingPlanTemplate.Any())
            {
                return existingPlanTemplate.First();
            }

            var exisitingTemplates = new FilteredElementCollector(TargetDoc).OfClass(typeof(ViewPlan))
                .Cast<ViewPlan>().Where(vp => vp.IsTemplate).ToList();

            ElementId actualTemplateId = null;
            if (exisitingTemplates.Any())
            {
                var viewPlan = exisitingTemplates.First();
                // A new template is made from the first existing template, so the renamed result
                // is a new element and the original is left untouched.
                actualTemplateId = viewPlan.CreateViewTemplate().Id;
            }
            else
            {
                // With no templates in the document, a temporary floor plan is made on the first
                // level from the first "Floor Plan" view type. It serves only as the source for
                // the template and is deleted right after. Either First throws when the document
                // has no level or no such type.
                var level = new FilteredElementCollector(TargetDoc).OfClass(typeof(Level))
                    .Cast<Level>().First();

                ViewFamilyType viewTypeId = new FilteredElementCollector(TargetDoc).OfClass(typeof(ViewFamilyType))
                    .Cast<ViewFamilyType>().First(vft => vft.FamilyName.Contains("Floor Plan"));

                var viewPlan = ViewPlan.Create(TargetDoc, viewTypeId.Id, level.Id);
                var actualTemplate = viewPlan.CreateViewTemplate();
                actualTemplateId = actualTemplate.Id;
                TargetDoc.Delete(viewPlan.Id);
            }

            var newViewPlanTemplate = TargetDoc.GetElement(actualTemplateId) as ViewPlan;
            newViewPlanTemplate.Name = "GaltaTo ViewPlan Template";

            // Same step as in the 2019 method: every template parameter is set as non-controlled.
            var templateParameterIds = newViewPlanTemplate.GetTemplateParameterIds();
            newViewPlanTemplate.SetNonControlledTemplateParameterIds(templateParameterIds);

            return newViewPlanTemplate;
        }

        /// <summary>
        /// Copies room tag elements from a linked source into TargetDoc, naming each copy
        /// "&lt;name&gt; (Imported)". It does nothing for the same-document case or when the source
        /// has none. Only elements of the room tag category whose Location is null are taken, on
        /// both sides.
        /// </summary>
        public void CopyRoomTagFamilies()
        {
            if (IsInternal)
            {
                return;
            }

            var sourceRoomTags = new FilteredElementCollector(SourceDoc)
                .OfCategory(BuiltInCategory.OST_RoomTags)
                .Where(e => e.Location == null)
                .ToList();

            if (!sourceRoomTags.Any())
                return;

            var targetRoomTagTypes = new FilteredElementCollector(TargetDoc)
                .OfCategory(BuiltInCategory.OST_RoomTags)
                .Where(e => e.Location == null)
                .Select(e => e.Name).ToList();
            // Source tags whose "(Imported)" name already exists in the target are skipped, so a
            // second run copies nothing new. For example, "Room Tag" is skipped once "Room Tag
            // (Imported)" is present.
            var roomTagIds = sourceRoomTags
                .Where(t => !targetRoomTagTypes.Contains(t.Name + " (Imported)"))
                .Select(t => t.Id).ToList();

            if (!roomTagIds.Any())
            {
                return;
            }


            var copyPasteOptions = new CopyPasteOptions();
            copyPasteOptions.SetDuplicateTypeNamesHandler(new DupeNameHandler());
            // Each tag is copied in its own call so the first returned id is known to be that
            // tag's copy before it is renamed.
            foreach (var roomTagId in roomTagIds)
            {
                var newRoomTagIds = new List<ElementId>();
                newRoomTagIds.Add(roomTagId);
                var newElementId = ElementTransformUtils
                    .CopyElements(SourceDoc, newRoomTagIds, TargetDoc, null, copyPasteOptions).First();
                var duplicatedRoomTag = TargetDoc.GetElement(newElementId);
                duplicatedRoomTag.Name = $"{duplicatedRoomTag.Name} (Imported)";
            }
        }
    }
}
