/*
 * Edits an item's tags, stored as a string array under "tags" in the overview JSON. Two routes
 * write that array: the Text setter splits one typed line, and Save collects the Tags chip
 * collection. RefreshFromJson rebuilds the chips from the JSON, adding an empty placeholder chip
 * when editable, and rebuilds the joined display text.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
	internal sealed class TagsPart : Part, IHaveValueForClipboard, ISave
	{
		private readonly JObject OverviewJson;
		private readonly bool IsEditable;

		public string Text
		{
			get { return _DisplayValue; }
			set
			{
				_DisplayValue = value;
				if (value != null)
				{
					var listSeparator = ListSeparator;
					// Splits on the culture's list separator when the text contains it, otherwise
					// on spaces. With a comma separator, "work, home" and "work home" both give
					// ["work", "home"] after trimming and dropping blanks.
					var values = (value.Contains(listSeparator) ? value.Split(new string[] { listSeparator }, StringSplitOptions.None) : value.Split(new char[] { ' ' }, StringSplitOptions.None));
					OverviewJson["tags"] = new JArray(values.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim()));
				}
				else
				{
					// Null removes the key, whereas an empty string stores an empty array.
					OverviewJson.Remove("tags");
				}
				OnPropertyChanged(_TextChangedEventArgs);
			}
		}
		private string _DisplayValue;
		private static readonly PropertyChangedEventArgs _TextChangedEventArgs = new PropertyChangedEventArgs("Text");

		public string ValueForClipboard => Text;
		private static readonly PropertyChangedEventArgs _ValueForClipboardChangedEventArgs = new PropertyChangedEventArgs("ValueForClipboard");

		public ObservableCollection<EditableTag> Tags { get; } = new ObservableCollection<EditableTag>();

		public TagsPart(JObject overviewJson, bool isEditable)
		{
			AccessibleLabelName = "tags";
			AccessibleValueName = "tag";
			OverviewJson = overviewJson ?? throw new ArgumentNullException("overviewJson");
			IsEditable = isEditable;
			RefreshFromJson();
		}

		/// <summary>
		/// Writes the tag chips, trimmed and without blanks, back into the overview; no tags
		/// removes the key.
		/// </summary>
		public void Save()
		{
			var tags = Tags.Select(t => t.Text?.Trim()).Where(t => !string.IsNullOrEmpty(t)).ToList();
			if (tags.Count > 0)
			{
				OverviewJson["tags"] = new JArray(tags);
			}
			else
			{
				OverviewJson.Remove("tags");
			}
		}

		public void RefreshFromJson()
		{
			Tags.Clear();
			foreach (var value in Json.GetArray<JValue>(OverviewJson, "tags").Select(j => j.ToString()))
			{
				if (!string.IsNullOrWhiteSpace(value))
				{
					Tags.Add(new EditableTag(value, false));
				}
			}
			if (IsEditable)
			{
				Tags.Add(new EditableTag("", true));
			}

			if (OverviewJson["tags"] is JToken tagsJson)
			{
				// Display text joins with the separator plus a space, e.g. "work, home", which the
				// Text setter can split back. When "tags" is absent, the earlier display text is
				// left as it was.
				_DisplayValue = string.Join(ListSeparator + " ", tagsJson.Select(v => v?.ToString() ?? ""));
				OnPropertyChanged(_TextChangedEventArgs);
			}
		}

		/// <summary>
		/// Read on each use, so it follows the culture current at the time of the call.
		/// </summary>
		private string ListSeparator => CultureInfo.CurrentCulture.TextInfo.ListSeparator;
	}
}
