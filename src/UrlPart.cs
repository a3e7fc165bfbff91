/*
 * One website entry of an item, editing a JSON object whose "l" holds the label and "u" holds the
 * address. The part sits in the shared Parts list, and deleting or moving it changes both that
 * list and the JSON it came from. Changing Url re-announces the safe form, the unsafe form and the
 * clipboard value. The clipboard copies the safe form when there is one.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using Newtonsoft.Json.Linq;
using System.Windows;

namespace TalroNix.OnePassword
{
	internal sealed class UrlPart : Part, IFocusOnLoad, IDeleteable, IMoveable, IHaveValueForClipboard
	{
		private readonly ObservableCollection<Part> Parts;
		private readonly JObject Json;

		public string Title
		{
			get
			{
				// The fully qualified name is needed because this class's own Json field hides the
				// Json helper class.
				var titleValue = TalroNix.OnePassword.Json.GetString(Json, "l", null);
				if (string.IsNullOrEmpty(titleValue))
					titleValue = "website"; // Same text as placeholder so user doesn't get confused when both exist
				return titleValue;
			}
			set
			{
				// Title never returns empty, so a missing label compares as "website". Setting
				// "website" on an unlabeled entry therefore writes nothing, while setting null
				// writes "".
				if (Title != value)
				{
					if (value != null)
					{
						Json["l"] = value;
					}
					else
					{
						Json["l"] = "";
					}
					OnPropertyChanged(_TitleChangedEventArgs);
				}
			}
		}
		private static readonly PropertyChangedEventArgs _TitleChangedEventArgs = new PropertyChangedEventArgs("Title");
		private static readonly PropertyChangedEventArgs _ValueForClipboardChangedEventArgs = new PropertyChangedEventArgs("ValueForClipboard");

		public string Url
		{
			get { return TalroNix.OnePassword.Json.GetString(Json, "u", null); }
			set
			{
				if (Url != value)
				{
					if (value != null)
					{
						Json["u"] = value;
					}
					else
					{
						Json["u"] = "";
					}
					OnPropertyChanged(_UrlChangedEventArgs);
					OnPropertyChanged(_SafeUrlChangedEventArgs);
					OnPropertyChanged(_UnsafeUrlChangedEventArgs);
					OnPropertyChanged(_ValueForClipboardChangedEventArgs);
				}
			}
		}
		private static readonly PropertyChangedEventArgs _UrlChangedEventArgs = new PropertyChangedEventArgs("Url");

		public string SafeUrl => UrlTools.GetSafeUrl(Url, "https://");
		private static readonly PropertyChangedEventArgs _SafeUrlChangedEventArgs = new PropertyChangedEventArgs("SafeUrl");

		/// <summary>
		/// Gives the raw address in parentheses only when it differs from the safe form; otherwise
		/// null.
		/// </summary>
		public string UnsafeUrl => Url != SafeUrl ? $"({Url})" : null;
		private static readonly PropertyChangedEventArgs _UnsafeUrlChangedEventArgs = new PropertyChangedEventArgs("UnsafeUrl");

		public FocusOnLoad FocusOnLoad
		{
			get { return _FocusOnLoad; }
			set
			{
				if (_FocusOnLoad != value)
				{
					_FocusOnLoad = value;
					OnPropertyChanged(_FocusOnLoadChangedEventArgs);
				}
			}
		}
		private FocusOnLoad _FocusOnLoad;
		private static readonly PropertyChangedEventArgs _FocusOnLoadChangedEventArgs = new PropertyChangedEventArgs("FocusOnLoad");

		public bool CanDelete => true;

		public string ValueForClipboard => SafeUrl ?? Url;

		public string ExtraParams { get; }

		public UrlPart(ObservableCollection<Part> parts, JObject json, string extraParams = null)
		{
			AccessibleValueName = "website";
			Parts = parts ?? throw new ArgumentNullException("parts");
			Json = json ?? throw new ArgumentNullException("json");
			ExtraParams = extraParams;
		}

		public void Delete()
		{
			// Detaches the object from its parent JSON array before dropping the part from the
			// list, so the data and the view stay in step. JToken.Remove throws if the object has
			// no parent.
			Json.Remove();
			Parts.Remove(this);
		}

		/// <summary>
		/// Both moves delegate to the inherited helper, which is given the JSON object as well as
		/// the list.
		/// </summary>
		public void MoveUp(FocusOnLoad focusOnLoad) => MoveUp(Json, Parts, focusOnLoad);

		public void MoveDown(FocusOnLoad focusOnLoad) => MoveDown(Json, Parts, focusOnLoad);
	}
}
