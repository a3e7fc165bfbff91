/*
 * A notes editor bound directly to "notesPlain" in the details JSON. Text and ValueForClipboard
 * both read that key, so a change raises both notifications; null is stored as an empty string.
 */
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
namespace TalroNix.OnePassword {
  internal sealed class NotePart : Part, IHaveValueForClipboard {
    private readonly JObject DetailsJson;

    private static readonly PropertyChangedEventArgs _TextChangedEventArgs = new PropertyChangedEventArgs("Text");

    private static readonly PropertyChangedEventArgs _ValueForClipboardChangedEventArgs = new PropertyChangedEventArgs("ValueForClipboard");

    public string Text {
      get => Json.GetString(DetailsJson, "notesPlain", null);
      set {
        // Compares against the value currently in the JSON, so repeating an assignment neither
        // rewrites the key nor notifies.
        if (Text != value) {
          DetailsJson["notesPlain"] = value ?? "";
          OnPropertyChanged(_TextChangedEventArgs);
          OnPropertyChanged(_ValueForClipboardChangedEventArgs);
        }
      }
    }

    public string ValueForClipboard { get => Text; }

    public NotePart(JObject detailsJson) {
      AccessibleLabelName = "notes";
      AccessibleValueName = "notes";
      DetailsJson = detailsJson ?? throw new ArgumentNullException("detailsJson");
    }
  }
}
