using TalroNix.OnePassword.Core.LocalDatabase;

namespace TalroNix.OnePassword.Core.CacheDatabase
{
	/// <summary>
	/// The other version's name for the database its downloaded files are kept in: the same local
	/// database as <see cref="Db"/>.
	/// </summary>
	public class CacheContext : LocalContext
	{
	}
}
