/*
 * Base shell view model that keeps one active screen and switches screens through Activate,
 * Deactivate and CanClose calls. A stacked screen stays chained to the screen it was opened over.
 */
using System;
using System.Linq.Expressions;

namespace ObnoTec.Framework
{
	///<summary>
	/// Implements IShell to manage the instantiation of views
	///</summary>
	public abstract class ScreenConductor : ViewModel, IShell
	{
		IScreen _activeScreen = null;

		public IScreen ActiveScreen
		{
			get => _activeScreen;
			// Assigning runs the full open logic with close checks turned on.
			set => OpenScreen(value, false);
		}

		public void OpenScreen(IScreen screen, bool ignoreCanClose)
		{
			if (CanOpenScreen(screen))
			{
				IStackableScreen childScreen = screen as IStackableScreen;
				IStackableScreen? oldChildScreen = _activeScreen as IStackableScreen;
				// Going back from a stacked screen to its parent asks only the stacked screen
				// whether it may close.
				if (oldChildScreen != null && oldChildScreen.Parent == screen)
				{
					if (!ignoreCanClose && !_activeScreen.CanClose()) return;
				}
				else if (childScreen != null)
				{
					// Opening a stacked screen keeps the current screen as its parent without
					// asking it to close. The current screen is deactivated and cleared here, so
					// it is not deactivated a second time below.
					childScreen.Parent = _activeScreen;
					_activeScreen?.Deactivate();
					_activeScreen = null!;
				}
				else
				{
					// A plain screen replaces the whole stack, so every screen in the chain must
					// agree to close.
					if (!ignoreCanClose && !CanClose(_activeScreen)) return;
				}

				if (_activeScreen != null) _activeScreen.Deactivate();

				_activeScreen = screen;
				screen.Activate();

				NotifyChange(() => ActiveScreen);
				OnActiveScreenChanged();
			}
		}

		protected virtual void OnActiveScreenChanged()
		{
		}

		bool CanOpenScreen(IScreen? screen)
		{
			return screen != null && !screen.Equals(_activeScreen);
		}

		bool CanClose(IScreen screen)
		{
			if (screen == null) return true;
			var child = screen as IStackableScreen;
			// Walks the parent chain: for C stacked on B stacked on A, all three CanClose calls
			// must return true. A null screen counts as closable.
			return screen.CanClose() && (child == null || CanClose(child.Parent));
		}
	}
}
