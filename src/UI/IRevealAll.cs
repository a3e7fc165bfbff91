/*
 * Reveals or conceals all values at once and reports the current state.
 */
namespace TalroNix.OnePassword.UI {
    public interface IRevealAll {
        bool IsRevealingAll { get; }
        void ConcealAll();
        void RevealAll();
    }
}
