/*
 * Plain folder record linked to its parent by uuid.
 */
namespace TalroNix.OnePassword.ObjectModel {
	public struct Folder {
		public string Uuid;
		public string ParentUuid;
		public string Title;
	}
}
