/*
 * Scope choices; their order differs from ObjectModel.Scopes, so numeric values don't match.
 */
namespace TalroNix.OnePassword.Rams {
	public enum Scopes {
		Default,
		Always,
		Never,
		BasicAuth,
	}
}
