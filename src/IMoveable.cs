/*
 * Describes moving an element up or down and choosing what receives focus afterwards.
 */
namespace TalroNix.OnePassword
{
	interface IMoveable
	{
		void MoveUp(FocusOnLoad focusOnLoad);
		void MoveDown(FocusOnLoad focusOnLoad);
	}
}
