/*
 * A date field stored as Unix seconds under "v". The setter keeps only the calendar date and
 * writes 12:01:00 UTC of that day; null removes the key. The getter converts the stored value back
 * through UnixSeconds and takes the resulting DateTime. The clipboard text is that date in the
 * current culture's short format.
 */
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
namespace TalroNix.OnePassword {
  internal sealed class SectionDateFieldPart : SectionFieldPart, IHaveValueForClipboard {
    private static readonly PropertyChangedEventArgs _DateChangedEventArgs = new PropertyChangedEventArgs("Date");

    public DateTime? Date {
      get => UnixSeconds.ToDateTimeOffset(Json.GetString(FieldJson, "v", null))?.DateTime;
      set {
        if (value.HasValue) {
          // Only Year, Month and Day are taken; the time of day and DateTimeKind of the input are
          // discarded. The stored value is a JSON integer, while the getter reads it through
          // Json.GetString.
          FieldJson["v"] = new DateTimeOffset(value.Value.Year, value.Value.Month, value.Value.Day, 12, 1, 0, TimeSpan.Zero).ToUnixTimeSeconds();
        } else {
          FieldJson.Remove("v");
        }
        // Notifies on every assignment, even when the same date is set again.
        OnPropertyChanged(_DateChangedEventArgs);
        OnPropertyChanged(_ValueForClipboardChangedEventArgs);
      }
    }

    private static readonly PropertyChangedEventArgs _ValueForClipboardChangedEventArgs = new PropertyChangedEventArgs("ValueForClipboard");

    public string ValueForClipboard { get => Date?.ToString("d"); }

    public SectionDateFieldPart(SectionPart sectionPart, JObject fieldJson) : base(sectionPart, fieldJson) {
    }
  }
}
