/*
 * Base for item parts: raises property change events and moves a part one step in its parts list
 * together with its JSON object in the parent JSON array. A move does nothing unless the object
 * sits in a JSON array and a neighbour exists in both lists; otherwise it swaps both and passes
 * the requested focus on.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword {
	/// <summary>
	///		A UI representation of a part of a <see cref="ScreenItem"/>, such as a field.
	/// </summary>
	internal abstract class Part : INotifyPropertyChanged {
		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged(PropertyChangedEventArgs e) {
			PropertyChanged?.Invoke(this, e);
		}

		protected void MoveUp(JObject json, ObservableCollection<Part> parts, FocusOnLoad focusOnLoad) {
			// Both lists are checked before either is changed, so a move never swaps one without
			// the other.
			if (!(json.Parent is JArray fields)) {
				return;
			}

			int fieldIndex = fields.IndexOf(json);
			if (fieldIndex <= 0) {
				return;
			}

			int fieldPartIndex = parts.IndexOf(this);
			if (fieldPartIndex <= 0) {
				return;
			}

			Swap(parts, fieldPartIndex, fieldPartIndex - 1);
			Swap(fields, fieldIndex, fieldIndex - 1);
			if (this is IFocusOnLoad focus) {
				focus.FocusOnLoad = focusOnLoad;
			}
		}

		protected void MoveDown(JObject json, ObservableCollection<Part> parts, FocusOnLoad focusOnLoad) {
			if (!(json.Parent is JArray fields)) {
				return;
			}

			int fieldIndex = fields.IndexOf(json);
			if (fieldIndex < 0 || fieldIndex + 1 >= fields.Count) {
				return;
			}

			int fieldPartIndex = parts.IndexOf(this);
			if (fieldPartIndex < 0 || fieldPartIndex + 1 >= parts.Count) {
				return;
			}

			Swap(parts, fieldPartIndex, fieldPartIndex + 1);
			Swap(fields, fieldIndex, fieldIndex + 1);
			if (this is IFocusOnLoad focus) {
				focus.FocusOnLoad = focusOnLoad;
			}
		}

		/// <summary>
		/// Removes at a and inserts at b; for neighbours this swaps them, e.g. [x,y,z] with a=2,
		/// b=1 gives [x,z,y].
		/// </summary>
		static void Swap<T>(IList<T> list, int a, int b) {
			var x = list[a];
			list.RemoveAt(a);
			list.Insert(b, x);
		}

		public virtual string AccessibleLabelName { get; protected set; } = "label";

		public virtual string AccessibleValueName { get; protected set; } = "new field";
	}
}
