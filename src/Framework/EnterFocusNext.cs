using System.Windows;
using System.Windows.Input;

namespace TalroNix.OnePassword.Framework
{
	/// <summary>
	/// Enter in the given control moves the keyboard focus on to the next control.
	/// </summary>
	internal sealed class EnterFocusNext
	{
		public EnterFocusNext(UIElement element)
		{
			element.KeyDown += OnKeyDown;
		}

		private static void OnKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Enter && sender is UIElement element)
			{
				e.Handled = element.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
			}
		}
	}
}
