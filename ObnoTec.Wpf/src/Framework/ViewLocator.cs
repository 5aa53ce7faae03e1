/*
 * Finds a view type by naming convention from a view model's type and creates an instance of it.
 */
using System;
using System.Windows;

namespace ObnoTec.Framework
{
	/// <summary>
	/// Locates the view for a given viewmodel
	/// </summary>
	public static class ViewLocator
	{
		/// <summary>
		/// Gets the view for a given model
		/// </summary>
		public static UIElement Locate(object viewModel)
		{
			string viewModelName = viewModel.GetType().AssemblyQualifiedName;
			// Every "Model" in the assembly-qualified name is removed and ".s." becomes ".Views.":
			// "App.ViewModels.LoginViewModel" gives "App.Views.LoginView", and "App.Models.Login"
			// gives "App.Views.Login". The view type needs a parameterless constructor.
			string viewName = viewModelName.Replace("Model", "").Replace(".s.", ".Views.");
			Type viewType = Type.GetType(viewName);
			return (UIElement)Activator.CreateInstance(viewType);
		}
	}
}
