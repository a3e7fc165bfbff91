/*
 * A checkbox over "scope" in the overview JSON. It reads true when the stored value equals "Never"
 * ignoring case. Setting true writes "Never"; setting false removes the key entirely.
 */
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
namespace TalroNix.OnePassword {
  internal sealed class ScopePart :Part {
    private readonly JObject OverviewJson;
    private static readonly PropertyChangedEventArgs _ValueChangedEventArgs = new PropertyChangedEventArgs("Value");


    public bool Value {
      get => "Never".Equals(Json.GetString(OverviewJson, "scope", null), StringComparison.OrdinalIgnoreCase);
      set {
        if(value) {
          OverviewJson["scope"] = "Never";
        } else {
          OverviewJson.Remove("scope");
        }
        // Notifies on every assignment, even an unchanged one. Any other stored scope reads as
        // false; for example "Always" reads false, and setting false then deletes it.
        OnPropertyChanged(_ValueChangedEventArgs);
      }
    }

    public ScopePart(JObject overviewJson) {
      AccessibleLabelName = "display";
      AccessibleValueName = "never display in browser";
      OverviewJson = overviewJson ?? throw new ArgumentNullException("overviewJson");
    }
  }
}
