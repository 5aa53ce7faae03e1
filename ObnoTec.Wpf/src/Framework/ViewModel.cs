using System.Windows;

namespace ObnoTec.Framework
{
	/// <summary>
	/// Base of the view models: it notifies property changes and knows the view it is bound to.
	/// </summary>
	public abstract class ViewModel : NotifyPropertyChanged
	{
		/// <summary>
		/// Set by ViewModelBinder.Bind.
		/// </summary>
		protected internal UIElement boundView;
	}
}
