/*
 * Scope choices: regular, always, basic authentication or never.
 */
namespace TalroNix.OnePassword.ObjectModel {
	public enum Scopes {
		Regular,
		Always,
		BasicAuth,
		Never,
	}
}
