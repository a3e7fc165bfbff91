/*
 * Placeholder view that exposes the configured app activation hotkey for binding and accepts a
 * render call that does nothing.
 */
using System.Windows.Controls;
using TalroNix.OnePassword.UI.ViewModels;

namespace TalroNix.OnePassword.UI.Views
{
	internal sealed partial class EmptySelectionView
	{
		public string HotKey => The.Options.ActivateAppHotkey;

		public EmptySelectionView()
		{
			InitializeComponent();
		}

		public void Render(MaxiViewModel data)
		{
		}
	}
}
