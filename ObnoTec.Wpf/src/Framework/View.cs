/*
 * Attached Model property that turns a view model into its located view and sets that view as the
 * content of the ContentControl carrying the property. Clearing the model clears the content.
 */
#nullable enable
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObnoTec.Framework
{
	/// <summary>
	/// Allows the ability to bind a model to a control using
	/// {Binding SomeModel, Source={x:Static this:View.Model}}
	/// Used in controls rather than windows
	/// </summary>
	public static class View
	{
		public static DependencyProperty ModelProperty =
			DependencyProperty.RegisterAttached("Model", typeof(object), typeof(View),
			new PropertyMetadata(ModelChanged));

		public static void SetModel(DependencyObject d, object? value)
		{
			d.SetValue(ModelProperty, value);
		}

		public static object? GetModel(DependencyObject d)
		{
			return d.GetValue(ModelProperty);
		}

		public static void ModelChanged(object sender, DependencyPropertyChangedEventArgs args)
		{
			// Compares references, so assigning the same model again does nothing.
			if (args.NewValue == args.OldValue) return;
			UIElement? view = null;

			if (args.NewValue != null)
			{
				view = ViewLocator.Locate(args.NewValue);
				ViewModelBinder.Bind(args.NewValue, view);
			}

			bool fixedParent = false;
			if (view != null)
			{
				var parent = VisualTreeHelper.GetParent(view);
				if (parent != null)
				{
					fixedParent = true;
					// A view that already has a visual parent is detached first, because it cannot
					// be the content of two elements.
					RemoveChild(parent, view);
				}
			}

			try
			{
				((ContentControl)sender).Content = view;
			}
			catch (System.InvalidOperationException exception)
			{
				string viewName = view == null ? "null" : view.GetType().Name;
				// Adds the view's type name, plus "p" when a parent was detached, to the error
				// raised while setting the content.
				throw new System.InvalidOperationException(exception.Message + " (" + viewName + " " + (fixedParent ? "p" : "") + ")", exception);
			}
		}

		/// <summary>
		/// Handles the four container kinds that can hold the view; any other parent is left as it
		/// is.
		/// </summary>
		static void RemoveChild(DependencyObject? parent, UIElement child)
		{
			//in the panel, you need to remove the view first
			var panel = parent as Panel;
			if (panel != null)
				panel.Children.Remove(child);

			//in a decorator you don't
			var decorator = parent as Decorator;
			if (decorator != null)
				decorator.Child = null;

			var cp = parent as ContentPresenter;
			if (cp != null)
				cp.Content = null;

			var cc = parent as ContentControl;
			if (cc != null)
				cc.Content = null;
		}
	}
}
