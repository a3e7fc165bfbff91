/*
 * Placeholder row in a section, used to add a reference to another item. Create builds a reference
 * field JSON that holds the item's title and UUID and appends it to the section's fields array. It
 * then inserts the new field part just before this placeholder.
 */
using System;
using System.Collections.ObjectModel;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
	internal sealed class SectionReferencePlaceholderPart : Part, IFromSection
	{
		public SectionPart SectionPart { get; }
		private readonly ObservableCollection<Part> Parts;

		public SectionReferencePlaceholderPart(SectionPart sectionPart, ObservableCollection<Part> parts)
		{
			SectionPart = sectionPart ?? throw new ArgumentNullException("sectionPart");
			Parts = parts ?? throw new ArgumentNullException("parts");
		}

		public void Create(ScreenItem relatedItem)
		{
			var title = relatedItem.Title;
			var fieldJson = new JObject
			{
				{ "k", "reference" },
				{ "n", Uuid.CreateShort() },
				{ "t", title },
				{ "v", relatedItem.ItemUuid },
			};

			var sectionPart = SectionPart;
			// The index is read before inserting, so the new part takes the placeholder's position
			// and pushes the placeholder down one place.
			var index = Parts.IndexOf(this);
			// A section without a fields array gets one on its first added field.
			if (!(sectionPart.SectionJson["fields"] is JArray fieldsJson))
			{
				fieldsJson = new JArray();
				sectionPart.SectionJson["fields"] = fieldsJson;
			}
			fieldsJson.Add(fieldJson);
			Parts.Insert(index, new SectionReferenceFieldPart(sectionPart, fieldJson, relatedItem));
		}
	}
}
