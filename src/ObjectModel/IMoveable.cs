/*
 * Moves an element up or down, stating what to focus afterward.
 */
namespace TalroNix.OnePassword.ObjectModel {
	public interface IMoveable {
		void MoveUp(FocusOnLoad focusOnLoad);
		void MoveDown(FocusOnLoad focusOnLoad);
	}
}
