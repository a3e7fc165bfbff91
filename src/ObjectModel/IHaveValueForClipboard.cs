/*
 * Supplies the text to place on the clipboard for an object.
 */
namespace TalroNix.OnePassword.ObjectModel {
	public interface IHaveValueForClipboard {
		string ValueForClipboard { get; }
	}
}
