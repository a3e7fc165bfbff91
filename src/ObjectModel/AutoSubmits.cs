/*
 * Auto-submit choice, where zero means the default behaviour.
 */
namespace TalroNix.OnePassword.ObjectModel {
	public enum AutoSubmits {
		Default= 0,
		Always= 1,
		Never= 2,
	}
}
