/*
 * Exposes a settable visibility flag.
 */
namespace TalroNix.OnePassword.ObjectModel {
	public interface IVisible {
		bool IsVisible { get; set; }
	}
}
