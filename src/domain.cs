/*
 * Declares small capability interfaces for deletion, load focus, section origin, clipboard value,
 * refresh, save and visibility, plus a Folder record that points to its parent through ParentUuid.
 */
namespace TalroNix.OnePassword
{
	interface IDeleteable
	{
		bool CanDelete { get; }
		void Delete();
	}

	interface IFocusOnLoad
	{
		FocusOnLoad FocusOnLoad { get; set; }
	}

	interface IFromSection
	{
		SectionPart SectionPart { get; }
	}

	interface IHaveValueForClipboard
	{
		string ValueForClipboard { get; }
	}

	interface IRefresh
	{
		void Refresh();
	}

	interface ISave
	{
		void Save();
	}
	
	struct Folder
	{
		public string Uuid;
		public string ParentUuid;
		public string Title;
	}

	interface IVisible
	{
		bool IsVisible { get; set; }
	}
}
