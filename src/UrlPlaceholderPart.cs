/*
 * Empty website row that turns into a real UrlPart when the user types into its label or address
 * box. Both setters call Create, which appends a new object with "l" and "u" to the overview's
 * "URLs" array. Create then inserts the UrlPart just above this placeholder and focuses the box
 * that was typed in.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
	internal sealed class UrlPlaceholderPart : Part
	{
		public string Title
		{
			get { return null; } // Always write-only
			set { Create(value, null, FocusOnLoad.Title); }
		}
		private static readonly PropertyChangedEventArgs _TitleChangedEventArgs = new PropertyChangedEventArgs("Title");

		public string Url
		{
			get { return null; } // Always write-only
			set { Create(null, value, FocusOnLoad.Value); }
		}
		private static readonly PropertyChangedEventArgs _UrlChangedEventArgs = new PropertyChangedEventArgs("Url");

		private readonly ObservableCollection<Part> Parts;
		private readonly JObject OverviewJson;

		public UrlPlaceholderPart(ObservableCollection<Part> parts, JObject overviewJson)
		{
			AccessibleLabelName = "website";
			AccessibleValueName = "web address";
			Parts = parts ?? throw new ArgumentNullException("parts");
			OverviewJson = overviewJson ?? throw new ArgumentNullException("overviewJson");
		}

		private void Create(string title, string url, FocusOnLoad focusOnLoad)
		{
			var index = Parts.IndexOf(this);
			if (index < 0) return; // Removed while focus switch was pending

			title = title ?? "";
			url = url ?? "";

			var urlJson = new JObject
			{
				{ "l", title },
				{ "u", url },
			};
			// Creates the "URLs" array when the first website is added.
			if (!(OverviewJson["URLs"] is JArray urlsJson))
			{
				urlsJson = new JArray();
				OverviewJson["URLs"] = urlsJson;
			}
			urlsJson.Add(urlJson);
			// The initializer assigns FocusOnLoad, Title and Url in that order after construction,
			// sending change notices for values already in urlJson.
			Parts.Insert(index, new UrlPart(Parts, urlJson)
			{
				FocusOnLoad = focusOnLoad,
				Title = title,
				Url = url,
			});
		}
	}
}
