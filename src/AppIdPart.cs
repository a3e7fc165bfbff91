/*
 * Wraps one app id JSON object as an editable, deletable and movable part that writes edits
 * straight into that object and raises property change notifications. The owning parts list and
 * the object's parent JSON array are changed together, so deleting or moving keeps the displayed
 * order and the stored order in step. The clipboard value is the id itself.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword {
	/// <summary>
	///		An editable app id entry.
	/// </summary>
	internal sealed class AppIdPart : Part, IFocusOnLoad, IDeleteable, IMoveable, IHaveValueForClipboard, IVisible {
		readonly ObservableCollection<Part> Parts;
		readonly JObject Json;

		public string Title {
			// A missing "name" reads as an empty string, so assigning "" or null to an entry with
			// no name writes nothing and raises no event.
			get => TalroNix.OnePassword.Json.GetString(this.Json, "name") ?? "";
			set {
				if (Title != value) {
					Json["name"] = value ?? "";
					OnPropertyChanged(_TitleChangedEventArgs);
				}
			}
		}
		static readonly PropertyChangedEventArgs _TitleChangedEventArgs = new PropertyChangedEventArgs(nameof(Title));

		public string Id {
			get => TalroNix.OnePassword.Json.GetString(this.Json, "id"); set {
				if (Id != value) {
					Json["id"] = value ?? "";
					OnPropertyChanged(_IdChangedEventArgs);
					// ValueForClipboard is computed from Id, so its listeners are told here as
					// well.
					OnPropertyChanged(_ValueForClipboardChangedEventArgs);
				}
			}
		}
		static readonly PropertyChangedEventArgs _IdChangedEventArgs = new PropertyChangedEventArgs(nameof(Id));

		FocusOnLoad _FocusOnLoad;

		/// <summary>
		///		fires property changed
		/// </summary>
		/// <remarks>
		///		also ignores a change notification if it's the same value
		/// </remarks>
		public FocusOnLoad FocusOnLoad {
			get => _FocusOnLoad; set {
				if (_FocusOnLoad != value) {
					_FocusOnLoad = value;
					OnPropertyChanged(_FocusOnLoadChangedEventArgs);
				}
			}
		}
		static readonly PropertyChangedEventArgs _FocusOnLoadChangedEventArgs = new PropertyChangedEventArgs(nameof(FocusOnLoad));

		public bool CanDelete => true;

		public string ValueForClipboard => Id;

		static readonly PropertyChangedEventArgs _ValueForClipboardChangedEventArgs = new PropertyChangedEventArgs(nameof(ValueForClipboard));

		public bool IsVisible {
			get => _IsVisible; set {
				if (_IsVisible != value) {
					_IsVisible = value;
					OnPropertyChanged(_IsVisibleChangedEventArgs);
				}
			}
		}
		bool _IsVisible = true;
		static readonly PropertyChangedEventArgs _IsVisibleChangedEventArgs = new PropertyChangedEventArgs(nameof(IsVisible));

		/// <summary>
		///		Does not add this to <paramref name="parts"/>.
		/// </summary>
		/// <param name="parts"></param>
		/// <param name="json"></param>
		public AppIdPart(ObservableCollection<Part> parts, JObject json) {
			AccessibleValueName = "app id";
			Parts = parts ?? throw new ArgumentNullException(nameof(parts));
			Json = json ?? throw new ArgumentNullException(nameof(json));
		}

		/// <summary>
		/// Json.Remove detaches the object from its parent array before the part leaves the list;
		/// the constructor never added the part, so the caller owns that membership.
		/// </summary>
		public void Delete() {
			Json.Remove();
			Parts.Remove(this);
		}

		/// <summary>
		/// Both moves defer to Part, which shifts this object in its JSON array and this part in
		/// Parts by one place.
		/// </summary>
		public void MoveUp(FocusOnLoad focusOnLoad) => MoveUp(Json, Parts, focusOnLoad);

		public void MoveDown(FocusOnLoad focusOnLoad) => MoveDown(Json, Parts, focusOnLoad);
	}
}
