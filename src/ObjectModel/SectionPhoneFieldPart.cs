using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword.ObjectModel
{
	/// <inheritdocs cref="SectionFieldPart" />
	public sealed class SectionPhoneFieldPart : SectionTextFieldPart
	{
		/// <inheritdocs cref="SectionFieldPart(SectionPart, JObject)" />
		public SectionPhoneFieldPart(SectionPart sectionPart, JObject fieldJson) : base(sectionPart, fieldJson)
		{
		}
	}
}
