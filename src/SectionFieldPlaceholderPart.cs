using System;
using System.Collections.ObjectModel;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
	/// <summary>
	/// Placeholder row that turns the first typed title or value into a new text field. It sits
	/// either under an existing section or under a section placeholder, so exactly one of the two
	/// references is set.
	/// </summary>
	internal sealed class SectionFieldPlaceholderPart : Part, IFromSection
	{
		public SectionPart SectionPart { get; }
		private readonly SectionPlaceholderPart SectionPlaceholderPart;
		private readonly ObservableCollection<Part> Parts;

		public SectionFieldPlaceholderPart(SectionPart sectionPart, ObservableCollection<Part> parts)
		{
			SectionPart = sectionPart ?? throw new ArgumentNullException("sectionPart");
			Parts = parts ?? throw new ArgumentNullException("parts");
		}

		public SectionFieldPlaceholderPart(SectionPlaceholderPart sectionPlaceholderPart, ObservableCollection<Part> parts)
		{
			SectionPlaceholderPart = sectionPlaceholderPart ?? throw new ArgumentNullException("sectionPlaceholderPart");
			Parts = parts ?? throw new ArgumentNullException("parts");
		}

		public string Title
		{
			// Reads always return null so the bound box stays empty; each write creates a new
			// field instead.
			get { return null; } // Always write-only
			set { Create(value, null, FocusOnLoad.Title); }
		}

		public string Value
		{
			get { return null; } // Always write-only
			set { Create(null, value, FocusOnLoad.Value); }
		}

		private void Create(string title, string value, FocusOnLoad focusOnLoad)
		{
			title = title ?? "";
			value = value ?? "";

			var fieldJson = new JObject
			{
				{ "k", "string" },
				{ "n", Uuid.CreateShort() },
				{ "t", title },
				{ "v", value },
			};
			Create(fieldJson, focusOnLoad);
		}

		/// <summary>
		/// Puts the field that fieldJson describes where this placeholder stands, as typing does;
		/// the editor's "+" menu gives the JSON of the field type chosen.
		/// </summary>
		public SectionFieldPart Create(JObject fieldJson, FocusOnLoad focusOnLoad)
		{
			// With an existing section the new row takes this placeholder's index, pushing the
			// placeholder down. Otherwise the section is created first and the field goes right
			// after its header row.
			SectionPart sectionPart;
			int index;
			if (SectionPart != null)
			{
				sectionPart = SectionPart;
				index = Parts.IndexOf(this);
			}
			else
			{
				sectionPart = SectionPlaceholderPart.Create("");
				index = Parts.IndexOf(sectionPart) + 1;
			}

			// A section without a fields array gets one here, so the first field of a new section
			// can be stored.
			if (!(sectionPart.SectionJson["fields"] is JArray fieldsJson))
			{
				fieldsJson = new JArray();
				sectionPart.SectionJson["fields"] = fieldsJson;
			}
			fieldsJson.Add(fieldJson);

			// The row is inserted at the same index the placeholder had, so focus lands on the box
			// the user was typing in.
			var part = sectionPart.PartFactory.Create(fieldJson, sectionPart);
			part.FocusOnLoad = focusOnLoad;
			Parts.Insert(index, part);
			return part;
		}

		/// <summary>
		/// The placeholder holds no value, so a field made from it starts empty.
		/// </summary>
		public override string ToString() => "";
	}
}
