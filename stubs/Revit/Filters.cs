// Stand-in for the Revit API (host program): element collectors and the parameter filter the add-in uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    // Filters add up; the elements come in id order when enumerated.
    public class FilteredElementCollector : IEnumerable<Element>
    {
        private readonly Document _document;
        private readonly List<Func<Element, bool>> _filters = new List<Func<Element, bool>>();

        public FilteredElementCollector(Document document)
        {
            _document = document;
        }

        public FilteredElementCollector OfClass(Type type) => Add(type.IsInstanceOfType);

        public FilteredElementCollector OfCategory(BuiltInCategory category) =>
            Add(e => e.Category?.BuiltInCategory == category);

        public FilteredElementCollector WherePasses(ElementParameterFilter filter) => Add(filter.PassesFilter);

        public ICollection<ElementId> ToElementIds() => this.Select(e => e.Id).ToList();

        /// <summary>
        /// With no filter added, this stub yields every element of the document, whereas Revit
        /// throws when a collector that has no filter applied is iterated.
        /// </summary>
        public IEnumerator<Element> GetEnumerator() =>
            _document.Elements.Where(e => _filters.All(f => f(e))).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private FilteredElementCollector Add(Func<Element, bool> filter)
        {
            _filters.Add(filter);
            return this;
        }
    }

    public class ElementParameterFilter
    {
        private readonly FilterElementIdRule _rule;

        public ElementParameterFilter(FilterElementIdRule rule)
        {
            _rule = rule;
        }

        internal bool PassesFilter(Element element) => _rule.Passes(element);
    }

    public class ParameterValueProvider
    {
        private readonly ElementId _parameter;

        public ParameterValueProvider(ElementId parameter)
        {
            _parameter = parameter;
        }

        internal Parameter GetParameter(Element element) =>
            element.get_Parameter((BuiltInParameter)_parameter.IntegerValue);
    }

    public class FilterNumericEquals
    {
        internal bool Evaluate(int comparison) => comparison == 0;
    }

    public class FilterElementIdRule
    {
        private readonly ParameterValueProvider _valueProvider;
        private readonly FilterNumericEquals _evaluator;
        private readonly ElementId _ruleValue;

        public FilterElementIdRule(ParameterValueProvider valueProvider, FilterNumericEquals evaluator, ElementId ruleValue)
        {
            _valueProvider = valueProvider;
            _evaluator = evaluator;
            _ruleValue = ruleValue;
        }

        internal bool Passes(Element element)
        {
            var parameter = _valueProvider.GetParameter(element);
            return parameter?.StorageType == StorageType.ElementId &&
                   _evaluator.Evaluate(parameter.AsElementId().IntegerValue.CompareTo(_ruleValue.IntegerValue));
        }
    }
}
