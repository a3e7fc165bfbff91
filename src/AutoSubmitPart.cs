/*
 * Exposes the "autosubmit" key of an item's overview JSON as three states, reading it
 * case-insensitively and writing it back on every assignment.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword {
	/// <summary>
	///		A tri-state option that maps to "autosubmit":"always", "autosubmit":"never", or no "autosubmit" in the JSON.
	/// </summary>
	internal sealed class AutoSubmitPart : Part {
		readonly JObject OverviewJson;

		public AutoSubmits Value {
			get {
				// For example "NEVER" reads as Never, while a missing or unrecognised value reads
				// as Default.
				string mode = Json.GetString(OverviewJson, "autosubmit");
				if (StringComparer.OrdinalIgnoreCase.Equals("never", mode)) {
					return AutoSubmits.Never;
				}
				else if (StringComparer.OrdinalIgnoreCase.Equals("always", mode)) {
					return AutoSubmits.Always;
				}
				else return AutoSubmits.Default;
			}
			// Any value other than Always or Never, Default included, removes the key, and the
			// change event is raised even when the value is unchanged.
			set {
				switch (value) {
					case AutoSubmits.Always:
						OverviewJson["autosubmit"] = "always";
						break;
					case AutoSubmits.Never:
						OverviewJson["autosubmit"] = "never";
						break;
					default:
						OverviewJson.Remove("autosubmit");
						break;
				}
				OnPropertyChanged(_ValueChangedEventArgs);
			}
		}
		static readonly PropertyChangedEventArgs _ValueChangedEventArgs = new PropertyChangedEventArgs(nameof(Value));

		public AutoSubmitPart(JObject overviewJson) {
			AccessibleLabelName = "submit";
			AccessibleValueName = "submit";
			OverviewJson = overviewJson ?? throw new System.ArgumentNullException(nameof(overviewJson));
		}
	}
}
