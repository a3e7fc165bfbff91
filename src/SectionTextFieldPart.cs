/*
 * Base section field for plain text stored in the field JSON "v"; password, phone and URL fields
 * derive from it. Setting Text raises notices for the text, the clipboard value and the accessible
 * value name. It then calls OnTextChanged so subclasses can announce their own derived properties.
 */
using System.ComponentModel;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
	internal class SectionTextFieldPart : SectionFieldPart, IHaveValueForClipboard
	{
		public string Text
		{
			get { return Json.GetString(FieldJson, "v", null); }
			set
			{
				if (Text != value)
				{
					// Null is written as an empty string, so a cleared field keeps its "v" key.
					if (value != null)
					{
						FieldJson["v"] = value;
					}
					else
					{
						FieldJson["v"] = "";
					}
					OnPropertyChanged(_TextChangedEventArgs);
					OnPropertyChanged(_ValueForClipboardChangedEventArgs);
					OnPropertyChanged(_AccessibleValueNameChangedEventArgs);
					OnTextChanged();
				}
			}
		}
		private static readonly PropertyChangedEventArgs _TextChangedEventArgs = new PropertyChangedEventArgs("Text");
		private static readonly PropertyChangedEventArgs _ValueForClipboardChangedEventArgs = new PropertyChangedEventArgs("ValueForClipboard");
		private static readonly PropertyChangedEventArgs _AccessibleValueNameChangedEventArgs = new PropertyChangedEventArgs("AccessibleValueName");

		public SectionTextFieldPart(SectionPart sectionPart, JObject fieldJson) : base(sectionPart, fieldJson)
		{
		}

		public override string ToString()
		{
			return Text;
		}

		/// <summary>
		/// Virtual so subclasses can hide or transform what gets copied.
		/// </summary>
		public virtual string ValueForClipboard => FilterForClipboard(Text);

		protected virtual void OnTextChanged()
		{
		}
	}
}
