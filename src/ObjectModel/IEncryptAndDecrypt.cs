namespace TalroNix.OnePassword.ObjectModel
{
	/// <summary>
	/// Adds no members; it lets one parameter require both IEncrypt and IDecrypt.
	/// </summary>
	internal interface IEncryptAndDecrypt : IEncrypt, IDecrypt
	{
	}
}
