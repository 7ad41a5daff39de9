using System;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Caliburn.Micro;

namespace QuaraTro.Helpers
{
	
	public static class FocusManager
	{
		// Extension method to simplify setting the screen focus
		public static bool SetFocus(this Caliburn.Micro.IViewAware screen, Expression<Func<object>> propertyExpression)
		{
			return SetFocus(screen, propertyExpression.GetMemberInfo().Name);
		}

		public static bool SetFocus(this Caliburn.Micro.IViewAware screen, string property)
		{
			// Only views that are UserControls are searched. Any other view type, or no attached
			// view, returns false.
			var uc = screen.GetView() as UserControl;

			if (uc != null)
			{
				var control = FindChild(uc, property);

				// Handle DataGrid
				if (control != null && control.GetType() == typeof(DataGrid))
				{
					var dg = control as DataGrid;

					// Requires at least one row and two columns, because editing starts in the
					// second column of the last row.
					int lastRowIndex = dg.Items.Count - 1;

					var lastItem = dg.Items[lastRowIndex];

					dg.SelectedItems.Clear();

					dg.ScrollIntoView(lastItem);

					dg.CurrentCell = new DataGridCellInfo(dg.Items[lastRowIndex], dg.Columns[1]);

					var success = dg.BeginEdit();

					return success;
				}

				// Handle everything else
				var result = (control != null) && control.Focus();
				return result;
			}

			return false;
		}

		/// <summary>
		/// Depth-first search that returns the first descendant whose name or convention-bound
		/// property equals childName, or null.
		/// </summary>
		static FrameworkElement FindChild(UIElement parent, string childName)
		{
			// confirm parent and childName are valid.
			if (parent == null || string.IsNullOrWhiteSpace(childName))
				return null;

			FrameworkElement foundChild = null;

			int childrenCount = VisualTreeHelper.GetChildrenCount(parent);

			for (int i = 0; i < childrenCount; i++)
			{
				var child = VisualTreeHelper.GetChild(parent, i) as FrameworkElement;

				if (child == null)
					continue;

				// Get the element's convention-established field name (if any)
				var boundToField = GetBindingExpression(child);

				// Check if this child is the one we're looking for...
				if (child.Name == childName || (boundToField != null && boundToField.ResolvedSourcePropertyName == childName))
				{
					foundChild = child;
					break;
				}

				// Check for matching child UserControls
				foundChild = FindChild(child, childName);

				if (foundChild != null)
				{
					if (foundChild.Name == childName) break;

					// Try again if field name is a match
					var fieldName = GetBindingExpression(foundChild);

					if (fieldName != null && fieldName.ResolvedSourcePropertyName == childName)
						break;
				}
			}

			return foundChild;
		}

		static BindingExpression GetBindingExpression(FrameworkElement control)
		{
			// reject if there's no parent item
			if (control == null) return null;

			// initialize return value
			BindingExpression result = null;

			// Determine if control has an establishing convention.
			var convention = ConventionManager.GetElementConvention(control.GetType());

			// Get the convention-established binding property.
			if (convention != null)
			{
				var property = convention.GetBindableProperty(control);

				if (property != null)
				{
					// The actual conventions-established binding
					result = control.GetBindingExpression(property);
				}
			}

			return result;
		}
	}
}
