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

        public FilteredElementCollector WherePasses(ElementFilter filter) => Add(filter.PassesFilter);

        public ICollection<ElementId> ToElementIds() => this.Select(e => e.Id).ToList();
        public IList<Element> ToElements() => this.ToList();
        public Element FirstElement() => this.FirstOrDefault();

        public IEnumerator<Element> GetEnumerator() =>
            _document.Elements.Where(e => _filters.All(f => f(e))).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private FilteredElementCollector Add(Func<Element, bool> filter)
        {
            _filters.Add(filter);
            return this;
        }
    }

    public abstract class ElementFilter
    {
        public abstract bool PassesFilter(Element element);
    }

    public class ElementParameterFilter : ElementFilter
    {
        private readonly FilterRule _rule;

        public ElementParameterFilter(FilterRule rule)
        {
            _rule = rule;
        }

        public override bool PassesFilter(Element element) => _rule.Passes(element);
    }

    public abstract class FilterRule
    {
        internal abstract bool Passes(Element element);
    }

    public abstract class FilterableValueProvider
    {
        internal abstract Parameter GetParameter(Element element);
    }

    public class ParameterValueProvider : FilterableValueProvider
    {
        private readonly ElementId _parameter;

        public ParameterValueProvider(ElementId parameter)
        {
            _parameter = parameter;
        }

        internal override Parameter GetParameter(Element element) =>
            element.get_Parameter((BuiltInParameter)_parameter.IntegerValue);
    }

    public abstract class FilterNumericRuleEvaluator
    {
        internal abstract bool Evaluate(int comparison);
    }

    public class FilterNumericEquals : FilterNumericRuleEvaluator
    {
        internal override bool Evaluate(int comparison) => comparison == 0;
    }

    public class FilterElementIdRule : FilterRule
    {
        private readonly FilterableValueProvider _valueProvider;
        private readonly FilterNumericRuleEvaluator _evaluator;
        private readonly ElementId _ruleValue;

        public FilterElementIdRule(FilterableValueProvider valueProvider, FilterNumericRuleEvaluator evaluator, ElementId ruleValue)
        {
            _valueProvider = valueProvider;
            _evaluator = evaluator;
            _ruleValue = ruleValue;
        }

        internal override bool Passes(Element element)
        {
            var parameter = _valueProvider.GetParameter(element);
            return parameter?.StorageType == StorageType.ElementId &&
                   _evaluator.Evaluate(parameter.AsElementId().IntegerValue.CompareTo(_ruleValue.IntegerValue));
        }
    }
}
