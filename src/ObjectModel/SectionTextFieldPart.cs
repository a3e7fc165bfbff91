using System.ComponentModel;

using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword.ObjectModel
{
	/// <inheritdocs cref="SectionFieldPart" />
	public class SectionTextFieldPart : SectionFieldPart, IHaveValueForClipboard
	{
		/// <inheritdoc cref="SectionFieldPart(SectionPart, JObject)" />
		public SectionTextFieldPart(SectionPart sectionPart, JObject fieldJson) : base(sectionPart, fieldJson)
		{
		}

		/// <summary> The value of the part, stored in the field's JSON data. </summary>
		public string Text
		{
			get { return FieldJson.GetString("v"); }
			set
			{
				// Unchanged values neither write the JSON nor raise notifications.
				if(Text != value)
				{
					// A null value is stored as an empty string.
					FieldJson["v"] = value ?? "";
					OnPropertyChanged(_TextChangedEventArgs);
					// ValueForClipboard is computed from Text, so listeners bound to it must also
					// hear of each change.
					OnPropertyChanged(_ValueForClipboardChangedEventArgs);
				}
			}
		}
		/// <summary>
		/// One shared instance serves every change notification.
		/// </summary>
		private static readonly PropertyChangedEventArgs _TextChangedEventArgs = new PropertyChangedEventArgs(nameof(Text));

		/// <inheritdoc cref="IHaveValueForClipboard.ValueForClipboard" />
		public virtual string ValueForClipboard => FilterForClipboard(Text);
		private static readonly PropertyChangedEventArgs _ValueForClipboardChangedEventArgs = new PropertyChangedEventArgs(nameof(ValueForClipboard));

		/// <returns> The <see cref="Text" /> as the returned string. </returns>
		public override string ToString() => Text;
	}
}
