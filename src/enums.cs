/*
 * Declares int-backed enums for auto-submit preference, banner severity, fill and save activities,
 * console line kinds, focus target, display mode, match grouping and link actions.
 */
namespace TalroNix.OnePassword
{
	enum AutoSubmits : int
	{
		Default = 0,
		Always = 1,
		Never = 2,
	}

	enum BannerStyle : int
	{
		Error = 0,
		Warning = 1,
		Information = 2,
	}

	enum BrainActivity : int
	{
		/// <summary>
		/// Numbering starts at 1, so a default value of 0 matches no named activity.
		/// </summary>
		FillLogin = 1,
		FillIdentity = 2,
		FillCreditCard = 3,
		FillPassword = 4,
		SaveLogin = 5,
	}

	enum ConsoleLineType : int
	{
		Info = 0,
		Warning = 1,
		Error = 2,
		Secret = 3,
	}

	enum FocusOnLoad : int
	{
		Nothing = 0,
		Title = 1,
		Value = 2,
	}

	enum ItemDisplayModes : int
	{
		None = 0,
		View = 1,
		Edit = 2,
	}

	enum ItemGroupRole : int
	{
		None = 0,
		ExactMatch = 1,
		CloseMatch = 2,
	}

	enum LinkAction : int
	{
		EmptyTrash = 0,
	}
}
