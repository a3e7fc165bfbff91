using System.Windows.Controls;
using System.Windows.Input;

namespace TalroNix.OnePassword
{
	public sealed class EditorComboBox : ComboBox
	{
		/// <summary>
		/// Ctrl+Up/Down and Alt+Up/Down are swallowed only when they come from the editable text
		/// box, so the drop-down does not open or change the selection from there.
		/// </summary>
		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			// Not necessary when there's no dropdown, but this prevents up/down from fumbling with the combo box.

			if (IsEditable &&
				(Keyboard.Modifiers == ModifierKeys.Control && (e.Key == Key.Up || e.Key == Key.Down) ||
				e.Key == Key.System && (e.SystemKey == Key.Up || e.SystemKey == Key.Down)))
			{
				if (e.OriginalSource == Template.FindName("PART_EditableTextBox", this)) return;
			}

			base.OnPreviewKeyDown(e);
		}
	}
}
