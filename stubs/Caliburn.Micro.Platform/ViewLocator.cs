// Stand-in for Caliburn.Micro's WPF platform: finds and creates the view of a view model by name.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Caliburn.Micro
{
    public static class ViewLocator
    {
        /// <summary>
        /// A.ViewModels.XViewModel -> A.Views.XView, looked up in the model's own assembly, then in
        /// AssemblySource.Instance. Without such a type the view is a TextBlock saying so.
        /// </summary>
        public static Type LocateTypeForModelType(Type modelType)
        {
            var name = modelType.Name.EndsWith("ViewModel")
                ? modelType.Name.Substring(0, modelType.Name.Length - "Model".Length)
                : modelType.Name;
            var fullName = modelType.Namespace?.Replace("ViewModels", "Views") + "." + name;
            return new[] { modelType.Assembly }.Concat(AssemblySource.Instance)
                .Select(assembly => assembly.GetType(fullName))
                .FirstOrDefault(type => type != null);
        }

        public static UIElement LocateForModel(object model, DependencyObject displayLocation, object context)
        {
            var viewType = LocateTypeForModelType(model.GetType());
            if (viewType == null)
            {
                return new TextBlock { Text = "Cannot find view for " + model.GetType() + "." };
            }
            return (UIElement)Activator.CreateInstance(viewType);
        }
    }
}
