/*
 * Phone section field that inherits all text editing and clipboard behavior unchanged.
 */
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
	internal sealed class SectionPhoneFieldPart : SectionTextFieldPart
	{
		public SectionPhoneFieldPart(SectionPart sectionPart, JObject fieldJson) : base(sectionPart, fieldJson)
		{
		}
	}
}
