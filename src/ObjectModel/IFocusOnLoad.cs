/*
 * Exposes a settable FocusOnLoad choice for an object.
 */
namespace TalroNix.OnePassword.ObjectModel {
	public interface IFocusOnLoad {
		FocusOnLoad FocusOnLoad { get; set; }
	}
}
