using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ObnoTec.Framework
{
	/// <summary>
	/// Joins a located view to its view model: the model becomes the view's DataContext and the view
	/// the model's boundView. A button or menu item named like a public method of the model runs it
	/// through a ReflectiveCommand, guarded by a "Can" + name property where the model has one: a
	/// button named Back calls Back() while CanBack is true.
	/// </summary>
	public static class ViewModelBinder
	{
		public static void Bind(object viewModel, UIElement view)
		{
			if (view is FrameworkElement element)
				element.DataContext = viewModel;
			if (viewModel is ViewModel model)
				model.boundView = view;
			if (viewModel != null && view != null)
				BindCommands(viewModel, view);
		}

		static void BindCommands(object viewModel, DependencyObject element)
		{
			if (element is FrameworkElement named && !string.IsNullOrEmpty(named.Name) && (element is ButtonBase || element is MenuItem))
			{
				var type = viewModel.GetType();
				var method = type.GetMethods(BindingFlags.Public | BindingFlags.Instance)
					.FirstOrDefault(m => m.Name == named.Name && m.GetParameters().Length <= 1);
				if (method != null)
				{
					var command = new ReflectiveCommand(viewModel, method, type.GetProperty("Can" + method.Name, typeof(bool)));
					if (element is ButtonBase button) button.Command = command;
					else ((MenuItem)element).Command = command;
				}
			}
			foreach (var child in LogicalTreeHelper.GetChildren(element).OfType<DependencyObject>())
				BindCommands(viewModel, child);
		}
	}
}
