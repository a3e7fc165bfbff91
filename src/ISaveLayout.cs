/*
 * Describes an object that can persist its layout through one call.
 */
namespace TalroNix.OnePassword
{
	public interface ISaveLayout
	{
		void SaveLayout();
	}
}
