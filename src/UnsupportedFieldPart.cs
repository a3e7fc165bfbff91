/*
 * Represents field kinds with no dedicated part; it keeps the base behavior and forbids type
 * changes.
 */
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
	internal sealed class UnsupportedFieldPart : SectionFieldPart
	{
		public UnsupportedFieldPart(SectionPart sectionPart, JObject fieldJson) : base(sectionPart, fieldJson)
		{
		}

		public override bool CanChangeType => false;
	}
}
