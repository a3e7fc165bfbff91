/*
 * A note part whose text lives in the item's details JSON under "notesPlain", so edits change that
 * shared JObject directly. The text is also the value offered for the clipboard.
 */
using System;
using System.ComponentModel;
using TalroNix.OnePassword.Framework;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword.ObjectModel
{
	public class NotePart : Part, IHaveValueForClipboard
	{
		private readonly JObject DetailsJson;

		public string Text
		{
			get => Json.GetString(DetailsJson, "notesPlain");
			set
			{
				// Change events are raised only when the new value differs from the current text.
				if (Text != value)
				{
					// A null assignment is stored as an empty string.
					DetailsJson["notesPlain"] = value ?? String.Empty;
					OnPropertyChanged(_TextChangedEventArgs);
					// ValueForClipboard returns Text, so it changes too and gets its own event.
					OnPropertyChanged(_ValueForClipboardChangedEventArgs);
				}
			}
		}

		public string ValueForClipboard => Text;

		public NotePart(JObject detailsJson)
		{
			DetailsJson = detailsJson ?? throw new ArgumentNullException(nameof(detailsJson));
		}

		/// <summary>
		/// Static event-argument instances are shared by all parts.
		/// </summary>
		private static readonly PropertyChangedEventArgs _TextChangedEventArgs = new PropertyChangedEventArgs(nameof(Text));
		private static readonly PropertyChangedEventArgs _ValueForClipboardChangedEventArgs = new PropertyChangedEventArgs(nameof(ValueForClipboard));
	}
}
