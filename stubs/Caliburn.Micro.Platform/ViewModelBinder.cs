// Stand-in for Caliburn.Micro's WPF platform: binds a view to its view model.
using System.Windows;

namespace Caliburn.Micro
{
    public static class ViewModelBinder
    {
        /// <summary>
        /// Sets the view's DataContext, binds its named elements by convention and attaches the
        /// view to the model (so screen.GetView() returns it).
        /// </summary>
        public static void Bind(object viewModel, DependencyObject view, object context)
        {
            if (view is FrameworkElement element)
            {
                element.DataContext = viewModel;
                ConventionManager.BindNamedElements(viewModel, element);
            }
            (viewModel as IViewAware)?.AttachView(view, context);
        }
    }
}
