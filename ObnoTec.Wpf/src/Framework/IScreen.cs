namespace ObnoTec.Framework
{
	/// <summary>
	/// A screen the shell shows one at a time.
	/// </summary>
	public interface IScreen
	{
		void Activate();

		void Deactivate();

		bool CanClose();
	}

	/// <summary>
	/// A screen opened over another one, to which it returns.
	/// </summary>
	public interface IStackableScreen : IScreen
	{
		IScreen Parent { get; set; }
	}

	/// <summary>
	/// The view model of the main window, which holds the active screen.
	/// </summary>
	public interface IShell
	{
		void OpenScreen(IScreen screen, bool ignoreCanClose);
	}

	/// <summary>
	/// A view model shown in a dialog window.
	/// </summary>
	public interface IWindow
	{
		void Activate();

		bool CanClose();

		void Deactivate();
	}

	/// <summary>
	/// A dialog window view model with a result.
	/// </summary>
	public interface IWindow<T> : IWindow
	{
		T Result { get; }
	}
}
