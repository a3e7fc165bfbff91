/*
 * Banner severity levels: error, warning or information.
 */
namespace TalroNix.OnePassword.ObjectModel {
	public enum BannerStyle {
		Error,
		Warning,
		Information,
	}
}
