// Stand-in for the Revit API (host program): views, plans, sheets, viewports and crop regions.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewType
    {
        Undefined,
        FloorPlan,
        CeilingPlan,
        DrawingSheet,
        EngineeringPlan,
        AreaPlan
    }

    public enum ViewFamily
    {
        Invalid,
        FloorPlan,
        CeilingPlan,
        StructuralPlan,
        AreaPlan
    }

    public enum ViewDuplicateOption
    {
        Duplicate
    }

    public class ViewFamilyType : ElementType
    {
        internal ViewFamilyType() { }

        public ViewFamily ViewFamily => (ViewFamily)Values["ViewFamily"];

        public ElementId DefaultTemplateId
        {
            get => Get<ElementId>("DefaultTemplate") ?? ElementId.InvalidElementId;
            set => Put("DefaultTemplate", value);
        }
    }

    public class View : Element
    {
        internal View()
        {
            Values["Category"] = BuiltInCategory.OST_Views;
            Values["Scale"] = 96;
            Values["CropBox"] = new BoundingBoxXYZ { Min = new XYZ(-50, -50, -10), Max = new XYZ(50, 50, 10) };
        }

        public ViewType ViewType => (ViewType)Values["ViewType"];
        public bool IsTemplate => Get<bool>("IsTemplate");
        public Level GenLevel => Document.GetElement(Get<ElementId>("Level") ?? ElementId.InvalidElementId) as Level;

        public int Scale
        {
            get => Get<int>("Scale");
            // Any value is stored here, zero and negative numbers included, whereas Revit rejects
            // a scale outside the range 1 to 24000.
            set => Put("Scale", value);
        }

        public ElementId ViewTemplateId
        {
            get => Get<ElementId>("ViewTemplate") ?? ElementId.InvalidElementId;
            set => Put("ViewTemplate", value);
        }

        // Get and set work on copies, as in Revit. Setting takes the bounds and Enabled but keeps the
        // view's transform: the crop turns only when its crop region element is rotated.
        public BoundingBoxXYZ CropBox
        {
            get => Get<BoundingBoxXYZ>("CropBox").Copy();
            set
            {
                var box = value.Copy();
                box.Transform = Get<BoundingBoxXYZ>("CropBox").Transform;
                Put("CropBox", box);
            }
        }

        public bool CropBoxActive
        {
            get => Get<bool>("CropBoxActive");
            set => Put("CropBoxActive", value);
        }

        public bool CropBoxVisible
        {
            get => Get<bool>("CropBoxVisible");
            set => Put("CropBoxVisible", value);
        }

        public XYZ RightDirection => Get<BoundingBoxXYZ>("CropBox").Transform.BasisX;

        // The crop box at sheet size (divided by the scale), in the crop box's own coordinates.
        public BoundingBoxUV Outline
        {
            get
            {
                var box = CropBox;
                double scale = Scale;
                return new BoundingBoxUV(box.Min.X / scale, box.Min.Y / scale, box.Max.X / scale, box.Max.Y / scale);
            }
        }

        public bool AreAnnotationCategoriesHidden
        {
            get => Get<bool>("AnnotationHidden");
            set => Put("AnnotationHidden", value);
        }

        public bool AreImportCategoriesHidden
        {
            get => Get<bool>("ImportHidden");
            set => Put("ImportHidden", value);
        }

        public bool AreAnalyticalModelCategoriesHidden
        {
            get => Get<bool>("AnalyticalHidden");
            set => Put("AnalyticalHidden", value);
        }

        public bool AreModelCategoriesHidden
        {
            get => Get<bool>("ModelHidden");
            set => Put("ModelHidden", value);
        }

        public ViewCropRegionShapeManager GetCropRegionShapeManager() => new ViewCropRegionShapeManager(this);

        public View CreateViewTemplate()
        {
            var template = (View)CopyInto(Document);
            template.Values["IsTemplate"] = true;
            template.Values.Remove("Level");
            template.Values["ViewTemplate"] = ElementId.InvalidElementId;
            template.InitName(n => n == 1 ? Name : $"{Name} {n}");
            return template;
        }

        /// <summary>
        /// The option argument is ignored, so every copy is a plain duplicate in this stub.
        /// </summary>
        public ElementId Duplicate(ViewDuplicateOption duplicateOption)
        {
            var copy = (View)CopyInto(Document);
            copy.InitName(n => $"{Name} Copy {n}");
            if (!copy.IsTemplate)
                ViewCrop.Create(copy);
            return copy.Id;
        }

        public ICollection<ElementId> GetTemplateParameterIds() =>
            new List<ElementId> { new ElementId(BuiltInParameter.VIEW_SCALE) };

        public void SetNonControlledTemplateParameterIds(ICollection<ElementId> newSet)
        {
            // The set is stored here without any checks, whereas Revit accepts this only on a view
            // template and only for ids from GetTemplateParameterIds.
            Put("NonControlled", newSet.ToList());
        }

        internal override Parameter BuiltIn(BuiltInParameter parameterId)
        {
            switch (parameterId)
            {
                case BuiltInParameter.VIEW_DESCRIPTION:
                    return Stored("TitleOnSheet", StorageType.String);
                case BuiltInParameter.VIEWER_DETAIL_NUMBER:
                case BuiltInParameter.VIEWPORT_DETAIL_NUMBER:
                    // The detail number of the viewport showing the view; read-only ("") while unplaced.
                    var viewport = Document.Elements.OfType<Viewport>().FirstOrDefault(v => v.ViewId == Id);
                    return new Parameter(StorageType.String, () => viewport?.DetailNumber,
                        viewport == null ? null : (System.Action<object>)(v => viewport.DetailNumber = (string)v));
                default:
                    return base.BuiltIn(parameterId);
            }
        }

        internal override Parameter Named(string name) =>
            name == "View Template"
                ? new Parameter(StorageType.ElementId, () => ViewTemplateId, v => ViewTemplateId = (ElementId)v)
                : base.Named(name);

        // View names differ within one view type; sheet names may repeat.
        internal override bool Clashes(Element other) =>
            other is View view && view.ViewType == ViewType && ViewType != ViewType.DrawingSheet;

        internal override bool DependsOn(ElementId id) => base.DependsOn(id) || Get<ElementId>("Level") == id;
    }

    public class ViewPlan : View
    {
        private ViewPlan() { }

        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
        {
            var type = document.GetElement(viewFamilyTypeId) as ViewFamilyType;
            var level = document.GetElement(levelId) as Level;
            // Revit makes area plans with CreateAreaPlan instead.
            if (type == null || level == null || type.ViewFamily == ViewFamily.AreaPlan)
                throw new Exceptions.ArgumentException("The view family type or the level is not valid for a plan.");
            var plan = new ViewPlan();
            plan.Values["ViewType"] = type.ViewFamily == ViewFamily.CeilingPlan ? ViewType.CeilingPlan
                : type.ViewFamily == ViewFamily.StructuralPlan ? ViewType.EngineeringPlan
                : ViewType.FloorPlan;
            plan.Values["Type"] = viewFamilyTypeId;
            plan.Values["Level"] = levelId;
            plan.Values["ViewTemplate"] = type.DefaultTemplateId;
            document.Add(plan).InitName(n => n == 1 ? level.Name : $"{level.Name} {n}");
            ViewCrop.Create(plan);
            return plan;
        }
    }

    public class ViewSheet : View
    {
        private ViewSheet() { }

        public string SheetNumber
        {
            get => Get<string>("SheetNumber");
            set
            {
                if (Document.Elements.OfType<ViewSheet>().Any(s => s != this && s.SheetNumber == value))
                    throw new Exceptions.ArgumentException($"Sheet number \"{value}\" is already in use.");
                Put("SheetNumber", value);
            }
        }

        // New sheets are numbered A101, A102... and named "Unnamed"; the title block (unless the id
        // is invalid) is placed at the sheet's origin, owned by the sheet.
        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            FamilySymbol titleBlock = null;
            if (titleBlockTypeId != ElementId.InvalidElementId)
            {
                titleBlock = document.GetElement(titleBlockTypeId) as FamilySymbol;
                if (titleBlock?.Category?.BuiltInCategory != BuiltInCategory.OST_TitleBlocks)
                    throw new Exceptions.ArgumentException("The id is not a title block type.");
            }

            var sheet = new ViewSheet();
            sheet.Values["ViewType"] = ViewType.DrawingSheet;
            sheet.Values["Category"] = BuiltInCategory.OST_Sheets;
            sheet.Values["Name"] = "Unnamed";
            document.Add(sheet);
            var number = 101;
            while (document.Elements.OfType<ViewSheet>().Any(s => s.SheetNumber == "A" + number))
                number++;
            sheet.Values["SheetNumber"] = "A" + number;

            if (titleBlock != null)
            {
                var instance = new FamilyInstance();
                instance.Values["Type"] = titleBlock.Id;
                instance.Values["Name"] = titleBlock.Name;
                instance.Values["Category"] = BuiltInCategory.OST_TitleBlocks;
                instance.Values["OwnerView"] = sheet.Id;
                instance.Values["Point"] = XYZ.Zero;
                document.Add(instance);
            }

            return sheet;
        }

        public ISet<ElementId> GetAllPlacedViews() => new HashSet<ElementId>(Viewports.Select(v => v.ViewId));

        public void DeleteViewport(Viewport viewport)
        {
            Document.Delete(viewport.Id);
        }

        internal IEnumerable<Viewport> Viewports => Document.Elements.OfType<Viewport>().Where(v => v.SheetId == Id);
    }

    public class Viewport : Element
    {
        private Viewport() { }

        public ElementId SheetId => (ElementId)Values["Sheet"];
        public ElementId ViewId => (ElementId)Values["View"];

        // A view goes on one sheet at most. The viewport takes the document's first "Viewport" type
        // and the sheet's first free detail number.
        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
        {
            var sheet = document.GetElement(viewSheetId) as ViewSheet;
            var view = document.GetElement(viewId) as View;
            if (sheet == null || view == null || view is ViewSheet || view.IsTemplate ||
                document.Elements.OfType<Viewport>().Any(v => v.ViewId == viewId))
                throw new Exceptions.ArgumentException("The view cannot be added to the sheet.");
            var viewport = new Viewport();
            viewport.Values["Sheet"] = viewSheetId;
            viewport.Values["View"] = viewId;
            viewport.Values["OwnerView"] = viewSheetId;
            viewport.Values["Center"] = point;
            viewport.Values["Category"] = BuiltInCategory.OST_Viewports;
            viewport.Values["Type"] = document.Elements.OfType<ElementType>().FirstOrDefault(t => t.FamilyName == "Viewport")?.Id ??
                                      ElementId.InvalidElementId;
            var number = 1;
            while (sheet.Viewports.Any(v => v.DetailNumber == number.ToString()))
                number++;
            viewport.Values["DetailNumber"] = number.ToString();
            return document.Add(viewport);
        }

        internal string DetailNumber
        {
            get => Get<string>("DetailNumber");
            set
            {
                var sheet = (ViewSheet)Document.GetElement(SheetId);
                if (sheet.Viewports.Any(v => v != this && v.DetailNumber == value))
                    throw new Exceptions.ArgumentException($"Detail number \"{value}\" is already in use on the sheet.");
                Put("DetailNumber", value);
            }
        }

        public XYZ GetBoxCenter() => Get<XYZ>("Center");

        public void SetBoxCenter(XYZ newCenterPoint)
        {
            Put("Center", newCenterPoint);
        }

        // The view's crop box at sheet size, centred on the box centre.
        public Outline GetBoxOutline()
        {
            var view = (View)Document.GetElement(ViewId);
            var box = view.CropBox;
            var half = new XYZ(box.Max.X - box.Min.X, box.Max.Y - box.Min.Y, 0) / (2.0 * view.Scale);
            return new Outline(GetBoxCenter() - half, GetBoxCenter() + half);
        }

        // The title, as wide as the box, just below it; empty when the type's "Show Title" is 0.
        public Outline GetLabelOutline()
        {
            var showTitle = Document.GetElement(GetTypeId())?.LookupParameter("Show Title")?.AsInteger() ?? 0;
            if (showTitle == 0)
                return new Outline(new XYZ(1, 1, 0), XYZ.Zero);
            var box = GetBoxOutline();
            // The gaps are fixed in this stub: the label starts 0.02 below the box and is 0.04
            // high. Revit sizes the label from its title text and the viewport type instead.
            return new Outline(new XYZ(box.MinimumPoint.X, box.MinimumPoint.Y - 0.06, 0),
                new XYZ(box.MaximumPoint.X, box.MinimumPoint.Y - 0.02, 0));
        }

        internal override Parameter BuiltIn(BuiltInParameter parameterId) =>
            parameterId == BuiltInParameter.VIEWPORT_DETAIL_NUMBER
                ? new Parameter(StorageType.String, () => DetailNumber, v => DetailNumber = (string)v)
                : base.BuiltIn(parameterId);

        internal override bool DependsOn(ElementId id) => base.DependsOn(id) || ViewId == id;
    }

    // The crop region element Revit keeps beside each view. ProjectSetupViewPlan.GetCropBox finds it
    // through parameter -1002100, whose value here is the view's id. Rotating or moving it turns or
    // shifts the view's crop box.
    internal class ViewCrop : Element
    {
        private const int ViewParameter = -1002100;

        internal static void Create(View view)
        {
            var crop = new ViewCrop();
            crop.Values["OwnerView"] = view.Id;
            crop.Values["Category"] = BuiltInCategory.OST_Viewers;
            view.Document.Add(crop);
        }

        internal override Parameter BuiltIn(BuiltInParameter parameterId) =>
            (int)parameterId == ViewParameter
                ? new Parameter(StorageType.ElementId, () => OwnerViewId, null)
                : base.BuiltIn(parameterId);

        internal override void Move(Transform transform)
        {
            var view = (View)Document.GetElement(OwnerViewId);
            var box = view.CropBox;
            box.Transform = transform.Multiply(box.Transform);
            view.Put("CropBox", box);
        }
    }

    public class ViewCropRegionShapeManager
    {
        private readonly View _view;

        internal ViewCropRegionShapeManager(View view)
        {
            _view = view;
        }

        // While the crop is active: the shape set on the view, or else the crop box's rectangle.
        public IList<CurveLoop> GetCropShape()
        {
            if (!_view.CropBoxActive)
                return new List<CurveLoop>();
            var shape = _view.Get<CurveLoop>("CropShape");
            if (shape != null)
                return new List<CurveLoop> { shape };
            var box = _view.CropBox;
            var corners = new[]
            {
                new XYZ(box.Min.X, box.Min.Y, 0), new XYZ(box.Max.X, box.Min.Y, 0),
                new XYZ(box.Max.X, box.Max.Y, 0), new XYZ(box.Min.X, box.Max.Y, 0)
            }.Select(box.Transform.OfPoint).ToList();
            var sides = Enumerable.Range(0, 4).Select(i => (Curve)Line.CreateBound(corners[i], corners[(i + 1) % 4])).ToList();
            return new List<CurveLoop> { CurveLoop.Create(sides) };
        }

        public void SetCropShape(CurveLoop boundary)
        {
            // The loop is stored as given in this stub, whereas Revit rejects a boundary that is
            // open, self-intersecting or not in the view's plane.
            _view.Put("CropShape", boundary);
        }
    }
}
