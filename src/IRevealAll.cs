/*
 * Describes switching every value between revealed and concealed, with a flag for the current
 * state.
 */
namespace TalroNix.OnePassword
{
	public interface IRevealAll
	{
		bool IsRevealingAll { get; }

		void ConcealAll();
		void RevealAll();
	}
}
