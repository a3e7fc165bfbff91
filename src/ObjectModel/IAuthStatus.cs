namespace TalroNix.OnePassword.ObjectModel
{
	/// <summary>
	/// Two separate flags; nothing here makes one imply the other.
	/// </summary>
	internal interface IAuthStatus
	{
		bool IsAuthorized { get; }
		bool IsIdentified { get; }
	}
}
