/*
 * Stands in an empty slot of the parts list until a title or URL is typed, then turns that input
 * into a real UrlPart. Both properties read as null. Setting either one appends a new entry to the
 * overview's "URLs" array and inserts the new part just before the placeholder, which stays in the
 * list for further entries.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace TalroNix.OnePassword.ObjectModel
{
    public sealed class UrlPlaceholderPart : Part
    {
        private readonly ObservableCollection<Part> Parts;
        private readonly JObject OverviewJson;

        public UrlPlaceholderPart(ObservableCollection<Part> parts, JObject overviewJson)
        {
            Parts = parts ?? throw new ArgumentNullException(nameof(parts));
            OverviewJson = overviewJson ?? throw new ArgumentNullException(nameof(overviewJson));
        }

        public string Title { get => null; set => Create(value, null, FocusOnLoad.Title); }
        private static readonly PropertyChangedEventArgs _TitleChangedEventArgs = new PropertyChangedEventArgs(nameof(Title));

        public string Url { get => null; set => Create(null, value, FocusOnLoad.Value); }
        private static readonly PropertyChangedEventArgs _UrlChangedEventArgs = new PropertyChangedEventArgs(nameof(Url));

        private void Create(string title, string url, FocusOnLoad focusOnLoad)
        {
            // If the placeholder has already left the list, there is no position to insert at, so
            // nothing is created.
            var index = Parts.IndexOf(this);
            if (index < 0) return;

            title = title ?? "";
            url = url ?? "";
            var json = new JObject {
                ["l"] = title,
                ["u"] = url
            };

            // A missing or non-array "URLs" value is replaced by a fresh array.
            var array = OverviewJson["URLs"] as JArray;
            if (array == null) {
                array = new JArray();
                OverviewJson["URLs"] = array;
            }
            array.Add(json);

            // Inserting at the placeholder's index pushes it down by one: a placeholder at 3 moves
            // to 4, and the new part takes 3. Focus goes to the field that was typed in.
            Parts.Insert(index, new UrlPart(Parts, json) {
                FocusOnLoad = focusOnLoad,
                Title = title,
                Url = url
            });
        }
    }
}
