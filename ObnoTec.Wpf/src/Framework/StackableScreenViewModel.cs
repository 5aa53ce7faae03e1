/*
 * Screen view model that remembers the screen it was opened over and returns there when closed.
 */
namespace ObnoTec.Framework
{
	/// <summary>
	/// This implementation of screens can be pushed onto a stack
	/// Closing this screen will take you back to the old screen
	/// instead of going straight back to the parent screen
	/// </summary>
	public abstract class StackableScreenViewModel : ScreenViewModel, IStackableScreen
	{
		public IScreen Parent { get; set; }

		public override void Close()
		{
			// Close checks stay on, so with ScreenConductor this screen's CanClose can still stop
			// the return.
			Show.Screen(Parent);
		}
	}
}
