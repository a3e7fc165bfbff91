/*
 * Exposes a read-only title for an object.
 */
namespace TalroNix.OnePassword.ObjectModel {
	public interface IHaveTitle {
		string Title { get; }
	}
}
