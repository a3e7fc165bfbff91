using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword.ObjectModel
{
	/// <inheritdocs cref="SectionFieldPart" />
	public sealed class SectionUrlFieldPart : SectionTextFieldPart
	{
		/// <inheritdocs cref="SectionFieldPart(SectionPart, JObject)" />
		public SectionUrlFieldPart(SectionPart sectionPart, JObject fieldJson) : base(sectionPart, fieldJson)
		{
		}
	}
}
