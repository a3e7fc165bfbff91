/*
 * Section field that links to another item. It keeps the related item and looks up the glyph for
 * that item's category once, when constructed.
 */
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
	internal sealed class SectionReferenceFieldPart : SectionFieldPart
	{
		public ScreenItem RelatedItem { get; }
		public string CategoryGlyph { get; }

		public SectionReferenceFieldPart(SectionPart sectionPart, JObject fieldJson, ScreenItem relatedItem) : base(sectionPart, fieldJson)
		{
			RelatedItem = relatedItem;
			CategoryGlyph = WorkspaceLink.GetCategoryGlyphForLightBackground(relatedItem?.Category?.CategoryUuid);
		}
	}
}
