// Stand-in for Caliburn.Micro's WPF platform: binds a view's named elements to the view model's members.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Caliburn.Micro
{
    /// <summary>
    /// How an element type is bound when its x:Name is a property of the view model.
    /// </summary>
    public class ElementConvention
    {
        /// <summary>
        /// The dependency property the convention binds (null for buttons, which call a method).
        /// </summary>
        public Func<DependencyObject, DependencyProperty> GetBindableProperty { get; set; }

        public BindingMode Mode { get; set; }
    }

    public static class ConventionManager
    {
        private static readonly Dictionary<Type, ElementConvention> Conventions = new Dictionary<Type, ElementConvention>();

        static ConventionManager()
        {
            AddElementConvention<TextBlock>(TextBlock.TextProperty, BindingMode.OneWay);
            AddElementConvention<TextBox>(TextBox.TextProperty, BindingMode.TwoWay);
            AddElementConvention<Image>(Image.SourceProperty, BindingMode.OneWay);
            AddElementConvention<ProgressBar>(RangeBase.ValueProperty, BindingMode.OneWay);
            AddElementConvention<ToggleButton>(ToggleButton.IsCheckedProperty, BindingMode.TwoWay);
            AddElementConvention<Selector>(ItemsControl.ItemsSourceProperty, BindingMode.OneWay);
            AddElementConvention<ContentControl>(View.ModelProperty, BindingMode.OneWay);
            AddElementConvention<Button>(null, BindingMode.OneWay);
        }

        public static ElementConvention AddElementConvention<T>(DependencyProperty bindableProperty, BindingMode mode)
        {
            var convention = new ElementConvention
            {
                GetBindableProperty = element => bindableProperty,
                Mode = mode
            };
            Conventions[typeof(T)] = convention;
            return convention;
        }

        /// <summary>
        /// The convention of the element type or of its nearest base type that has one, or null.
        /// </summary>
        public static ElementConvention GetElementConvention(Type elementType)
        {
            for (var type = elementType; type != null; type = type.BaseType)
            {
                if (Conventions.TryGetValue(type, out var convention))
                {
                    return convention;
                }
            }
            return null;
        }

        /// <summary>
        /// Binds each element named in the view's XAML (its name scope) to the view model member
        /// of the same name: a button named after a public parameterless method calls it on Click;
        /// any other element named after a property gets its convention's binding, unless that
        /// dependency property is already bound.
        /// </summary>
        public static void BindNamedElements(object viewModel, FrameworkElement view)
        {
            if (!(NameScope.GetNameScope(view) is IEnumerable<KeyValuePair<string, object>> names))
            {
                return;
            }
            var modelType = viewModel.GetType();
            foreach (var pair in names.ToList())
            {
                if (!(pair.Value is FrameworkElement element))
                {
                    continue;
                }
                var method = modelType.GetMethods()
                    .FirstOrDefault(m => m.Name == pair.Key && !m.IsStatic && m.GetParameters().Length == 0);
                if (element is ButtonBase button && method != null)
                {
                    BindAction(viewModel, button, method);
                    continue;
                }
                var property = GetProperty(modelType, pair.Key);
                if (property != null)
                {
                    ApplyBinding(element, property, modelType);
                }
            }
        }

        private static PropertyInfo GetProperty(Type modelType, string name)
        {
            return modelType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(p => p.Name == name);
        }

        private static void BindAction(object viewModel, ButtonBase button, MethodInfo method)
        {
            button.Click += async (sender, e) =>
            {
                if (method.Invoke(viewModel, null) is Task task)
                {
                    await task;
                }
            };
        }

        private static void ApplyBinding(FrameworkElement element, PropertyInfo property, Type modelType)
        {
            var convention = GetElementConvention(element.GetType());
            var bindableProperty = convention?.GetBindableProperty(element);
            if (bindableProperty == null)
            {
                return;
            }
            if (BindingOperations.GetBindingBase(element, bindableProperty) != null)
            {
                return;
            }

            var binding = new Binding(property.Name) { Mode = convention.Mode };
            if (bindableProperty == TextBox.TextProperty)
            {
                binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
            }
            BindingOperations.SetBinding(element, bindableProperty, binding);

            // A list also gets its selection: Xs -> SelectedX, when the view model has one.
            if (element is Selector selector
                && property.Name.EndsWith("s")
                && BindingOperations.GetBindingBase(selector, Selector.SelectedItemProperty) == null)
            {
                var selected = GetProperty(modelType, "Selected" + property.Name.Substring(0, property.Name.Length - 1));
                if (selected != null)
                {
                    BindingOperations.SetBinding(selector, Selector.SelectedItemProperty,
                        new Binding(selected.Name) { Mode = BindingMode.TwoWay });
                }
            }
        }
    }
}
