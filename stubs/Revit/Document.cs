// Stand-in for the Revit API (host program): in-memory documents, ids, parameters and transactions.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Document
    {
        private readonly SortedDictionary<int, Element> _elements = new SortedDictionary<int, Element>();
        private readonly List<Action> _undo = new List<Action>();
        private int _openTransactions;
        private int _nextId = 1000;

        // Stand-in for Revit opening a new project from its default template: the document already
        // holds the standard plan view family types and one viewport type with a "Show Title" parameter.
        public Document(string pathName) : this(pathName, false)
        {
            foreach (var (family, name) in new[]
                     {
                         (ViewFamily.FloorPlan, "Floor Plan"), (ViewFamily.CeilingPlan, "Ceiling Plan"),
                         (ViewFamily.StructuralPlan, "Structural Plan"), (ViewFamily.AreaPlan, "Area Plan")
                     })
            {
                var type = new ViewFamilyType();
                type.Values["ViewFamily"] = family;
                type.Values["FamilyName"] = name;
                type.Values["Name"] = name;
                Add(type);
            }

            var viewportType = new ElementType();
            viewportType.Values["FamilyName"] = "Viewport";
            viewportType.Values["Name"] = "Title w Line";
            viewportType.Values["p:Show Title"] = 1;
            Add(viewportType);
        }

        internal Document(string pathName, bool isFamilyDocument)
        {
            PathName = pathName;
            IsFamilyDocument = isFamilyDocument;
        }

        public string PathName { get; }
        public bool IsFamilyDocument { get; }

        internal List<Element> Elements => _elements.Values.ToList();

        public Element GetElement(ElementId id) =>
            _elements.TryGetValue(id.IntegerValue, out var element) ? element : null;

        // Deletes the element and everything that depends on it (a view's viewports and crop, a
        // sheet's viewports and title block, a type's instances, a family's types...).
        public ICollection<ElementId> Delete(ElementId elementId)
        {
            var element = GetElement(elementId) ??
                          throw new Exceptions.ArgumentException("The element does not exist in the document.");
            var deleted = new List<Element>();
            CollectDependents(element, deleted);
            foreach (var gone in deleted)
            {
                _elements.Remove(gone.Id.IntegerValue);
                Log(() => _elements[gone.Id.IntegerValue] = gone);
            }

            return deleted.Select(e => e.Id).ToList();
        }

        private void CollectDependents(Element element, List<Element> deleted)
        {
            if (deleted.Contains(element))
                return;
            deleted.Add(element);
            foreach (var dependent in Elements.Where(e => e.DependsOn(element.Id)))
                CollectDependents(dependent, deleted);
        }

        public void Regenerate() { }

        // Revit opens the family's own .rfa document; here it is a family document holding copies
        // of the family and its types.
        public Document EditFamily(Family family)
        {
            var familyDocument = new Document(family.Name + ".rfa", true);
            family.CopyInto(familyDocument);
            foreach (var symbol in Elements.OfType<FamilySymbol>().Where(s => s.Family == family))
                symbol.CopyInto(familyDocument);
            return familyDocument;
        }

        // One family per name: loading over an existing one asks the load options and reuses it.
        public Family LoadFamily(Document targetDocument, IFamilyLoadOptions familyLoadOptions)
        {
            if (!IsFamilyDocument)
                throw new Exceptions.InvalidOperationException("This document is not a family document.");
            var family = Elements.OfType<Family>().First();
            var existing = targetDocument.Elements.OfType<Family>().FirstOrDefault(f => f.Name == family.Name);
            if (existing == null)
            {
                existing = (Family)family.CopyInto(targetDocument);
            }
            else
            {
                var inUse = targetDocument.Elements.OfType<FamilyInstance>().Any(i => i.Symbol?.Family == existing);
                if (!familyLoadOptions.OnFamilyFound(inUse, out var overwriteParameterValues))
                    return existing;
                foreach (var symbol in Elements.OfType<FamilySymbol>())
                {
                    var match = targetDocument.Elements.OfType<FamilySymbol>()
                        .FirstOrDefault(s => s.Family == existing && s.Name == symbol.Name);
                    if (match != null && overwriteParameterValues)
                        foreach (var key in symbol.Values.Keys.Where(k => k.StartsWith("p:")))
                            match.Put(key, symbol.Values[key]);
                }
            }

            foreach (var symbol in Elements.OfType<FamilySymbol>())
                if (!targetDocument.Elements.OfType<FamilySymbol>().Any(s => s.Family == existing && s.Name == symbol.Name))
                    symbol.CopyInto(targetDocument);
            return existing;
        }

        // Closes a document opened for editing, such as EditFamily's; the stand-in has no file to
        // save, so closing drops the document's elements.
        public bool Close(bool saveModified)
        {
            _elements.Clear();
            return true;
        }

        internal T Add<T>(T element) where T : Element
        {
            element.Document = this;
            element.Id = new ElementId(_nextId++);
            _elements[element.Id.IntegerValue] = element;
            Log(() => _elements.Remove(element.Id.IntegerValue));
            return element;
        }

        // Undo log: changes made while a transaction is open can be rolled back.
        internal void Log(Action undo)
        {
            if (_openTransactions > 0)
                _undo.Add(undo);
        }

        internal int BeginTransaction()
        {
            _openTransactions++;
            return _undo.Count;
        }

        internal void EndTransaction(int mark, bool rollBack)
        {
            _openTransactions--;
            if (rollBack)
            {
                for (var i = _undo.Count - 1; i >= mark; i--)
                    _undo[i]();
                _undo.RemoveRange(mark, _undo.Count - mark);
            }

            if (_openTransactions == 0)
                _undo.Clear();
        }
    }

    public class ElementId
    {
        public ElementId(int id)
        {
            IntegerValue = id;
        }

        public ElementId(BuiltInParameter parameterId) : this((int)parameterId) { }
        public ElementId(BuiltInCategory categoryId) : this((int)categoryId) { }

        public int IntegerValue { get; }

        public static ElementId InvalidElementId => new ElementId(-1);

        public static bool operator ==(ElementId left, ElementId right) =>
            ReferenceEquals(left, right) || (!(left is null) && !(right is null) && left.IntegerValue == right.IntegerValue);

        public static bool operator !=(ElementId left, ElementId right) => !(left == right);
        public override bool Equals(object obj) => obj is ElementId other && other.IntegerValue == IntegerValue;
        public override int GetHashCode() => IntegerValue;
        public override string ToString() => IntegerValue.ToString();
    }

    public class Category
    {
        internal Category(BuiltInCategory category)
        {
            BuiltInCategory = category;
        }

        public BuiltInCategory BuiltInCategory { get; }
        public ElementId Id => new ElementId(BuiltInCategory);
    }

    // The stand-in's own numbering; only the names follow Revit.
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Views = -2000001,
        OST_Sheets,
        OST_Viewports,
        OST_Viewers,
        OST_Levels,
        OST_TitleBlocks,
        OST_RoomTags,
        OST_RvtLinks
    }

    // The stand-in's own numbering; only the names follow Revit.
    public enum BuiltInParameter
    {
        INVALID = -1,
        ELEM_TYPE_PARAM = -1001001,
        VIEW_DESCRIPTION,
        VIEW_SCALE,
        VIEWER_DETAIL_NUMBER,
        VIEWPORT_DETAIL_NUMBER
    }

    public enum StorageType
    {
        Integer,
        String,
        ElementId
    }

    public class Parameter
    {
        private readonly Func<object> _get;
        private readonly Action<object> _set;

        // A null setter makes the parameter read-only.
        internal Parameter(StorageType storageType, Func<object> get, Action<object> set)
        {
            StorageType = storageType;
            _get = get;
            _set = set;
        }

        public StorageType StorageType { get; }

        // An unset text parameter reads "".
        public string AsString() => StorageType == StorageType.String ? (string)_get() ?? "" : null;
        public int AsInteger() => StorageType == StorageType.Integer ? (int?)_get() ?? 0 : 0;
        public ElementId AsElementId() =>
            StorageType == StorageType.ElementId ? (ElementId)_get() ?? ElementId.InvalidElementId : ElementId.InvalidElementId;

        public bool Set(string value) => Store(StorageType.String, value);
        public bool Set(int value) => Store(StorageType.Integer, value);
        public bool Set(ElementId value) => Store(StorageType.ElementId, value);

        private bool Store(StorageType storageType, object value)
        {
            if (storageType != StorageType || _set == null)
                return false;
            _set(value);
            return true;
        }
    }

    public enum TransactionStatus
    {
        Uninitialized,
        Started,
        RolledBack,
        Committed
    }

    public class Transaction : IDisposable
    {
        private readonly Document _document;
        private FailureHandlingOptions _failureHandlingOptions = new FailureHandlingOptions();
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private int _mark;

        public Transaction(Document document)
        {
            _document = document;
        }

        public TransactionStatus Start(string transactionName)
        {
            if (_status == TransactionStatus.Started)
                throw new Exceptions.InvalidOperationException("The transaction has already been started.");
            _mark = _document.BeginTransaction();
            return _status = TransactionStatus.Started;
        }

        // The stand-in posts no failures; a preprocessor is still called.
        public TransactionStatus Commit()
        {
            EnsureStarted();
            _failureHandlingOptions.FailuresPreprocessor?.PreprocessFailures(new FailuresAccessor());
            _document.EndTransaction(_mark, false);
            return _status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            EnsureStarted();
            _document.EndTransaction(_mark, true);
            return _status = TransactionStatus.RolledBack;
        }

        // A transaction still open when it is disposed is rolled back.
        public void Dispose()
        {
            if (_status == TransactionStatus.Started)
                RollBack();
        }

        public FailureHandlingOptions GetFailureHandlingOptions() => _failureHandlingOptions;

        public void SetFailureHandlingOptions(FailureHandlingOptions options)
        {
            _failureHandlingOptions = options;
        }

        private void EnsureStarted()
        {
            if (_status != TransactionStatus.Started)
                throw new Exceptions.InvalidOperationException("The transaction has not been started.");
        }
    }

    public class FailureHandlingOptions
    {
        internal IFailuresPreprocessor FailuresPreprocessor;

        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor)
        {
            FailuresPreprocessor = preprocessor;
            return this;
        }
    }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public enum FailureProcessingResult
    {
        Continue
    }

    public enum FailureSeverity
    {
        None,
        Warning,
        Error
    }

    public class FailuresAccessor
    {
        private readonly List<FailureMessageAccessor> _messages = new List<FailureMessageAccessor>();

        internal FailuresAccessor() { }

        public IList<FailureMessageAccessor> GetFailureMessages() => _messages.ToList();

        public void DeleteWarning(FailureMessageAccessor failure)
        {
            _messages.Remove(failure);
        }
    }

    public class FailureMessageAccessor
    {
        private readonly FailureSeverity _severity;

        internal FailureMessageAccessor(FailureSeverity severity)
        {
            _severity = severity;
        }

        public FailureSeverity GetSeverity() => _severity;
    }
}
