/*
 * Exposes the SectionPart an object comes from.
 */
namespace TalroNix.OnePassword.ObjectModel {
	public interface IFromSection {
		SectionPart SectionPart { get; }
	}
}
