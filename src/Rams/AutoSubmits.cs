/*
 * Auto-submit choice, zero as default, numbered like ObjectModel.AutoSubmits.
 */
namespace TalroNix.OnePassword.Rams {
	public enum Autosubmits {
		Default = 0,
		Always = 1,
		Never = 2,
	}
}
