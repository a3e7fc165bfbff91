/*
 * Unlock modes: required, only when a key is available, or insecure.
 */
namespace TalroNix.OnePassword {
	public enum Unlock {
		Required,
		WhenHaveKey,
		Insecure,
	}
}
