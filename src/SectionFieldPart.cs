/*
 * The base class for fields inside a section. Each instance wraps one object from the section's
 * "fields" array, with "t" as its title and "a" holding its attributes. A "guarded" attribute of
 * "yes" turns off type changes, deletion and label edits. Delete and ChangeType update both the
 * JSON array and the section's shared Parts list, and the moves pass FieldJson and that list to
 * the base helpers. Subclasses read their values from FieldJson and can trim clipboard text
 * through FilterForClipboard.
 */
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
namespace TalroNix.OnePassword {
  internal abstract class SectionFieldPart : Part, IDeleteable, IFromSection, IMoveable, IFocusOnLoad {

    /// <summary>
    /// Delete and ChangeType look up this exact instance inside the section's "fields" array, so it
    /// must be the object stored there.
    /// </summary>
    protected readonly JObject FieldJson;

    public SectionPart SectionPart { get; }

    private static readonly PropertyChangedEventArgs _TitleChangedEventArgs = new PropertyChangedEventArgs("Title");

    private static readonly PropertyChangedEventArgs _AccessibleValueNameChangedEventArgs = new PropertyChangedEventArgs("AccessibleValueName");

    public string Title {
      get => Json.GetString(FieldJson, "t", null);
      set {
        if (Title != value) {
          FieldJson["t"] = value ?? "";
          OnPropertyChanged(_TitleChangedEventArgs);
          OnPropertyChanged(_AccessibleValueNameChangedEventArgs);
        }
      }
    }

    public bool IsMultiline { get; }

    public bool CanEditLabel { get; }
    public bool CanDelete { get; }

    public virtual bool CanChangeType { get; }

    private static readonly PropertyChangedEventArgs _FocusOnLoadChangedEventArgs = new PropertyChangedEventArgs("FocusOnLoad");


    private FocusOnLoad _FocusOnLoad;

    public FocusOnLoad FocusOnLoad {
      get { return _FocusOnLoad; }
      set {
        if (_FocusOnLoad != value) {
          _FocusOnLoad = value;
          OnPropertyChanged(_FocusOnLoadChangedEventArgs);
        }
      }
    }

    public void Delete() {
      // When the section has no "fields" array, nothing happens and the part stays in the list.
      if (SectionPart.SectionJson["fields"] is JArray fields) {
        fields.Remove(FieldJson);
        SectionPart.Parts.Remove(this);
      }
    }

    public Part ChangeType(JObject newFieldJson) {
      // Returns null and changes nothing when this part is not in the shared list.
      var i = SectionPart.Parts.IndexOf(this);
      if (i < 0) return null;
      var newFieldPart = SectionPart.PartFactory.Create(newFieldJson, SectionPart);
      // When the factory returns null, the old part stays in the list, while the JSON below is
      // still swapped.
      if (newFieldPart != null) {
        SectionPart.Parts[i] = newFieldPart;

      }
      if (!(SectionPart.SectionJson["fields"] is JArray fields)) {
        fields = new JArray();
        SectionPart.SectionJson["fields"] = fields;
      }
      // If the old JSON is not found in the array, the new object is appended at the end instead.
      i = fields.IndexOf(FieldJson);
      if (0 <= i) {
        fields[i] = newFieldJson;
      } else {
        fields.Add(newFieldJson);
      }
      return newFieldPart;
    }

    public void MoveUp(FocusOnLoad focusOnLoad) => MoveUp(FieldJson, SectionPart.Parts, focusOnLoad);

    public void MoveDown(FocusOnLoad focusOnLoad) => MoveDown(FieldJson, SectionPart.Parts, focusOnLoad);

    protected SectionFieldPart(SectionPart sectionPart, JObject fieldJson) {
      SectionPart = sectionPart ?? throw new ArgumentNullException("sectionPart");
      FieldJson = fieldJson ?? throw new ArgumentNullException("fieldJson");
      var attributes = fieldJson["a"] as JObject;

      // True unless "guarded" is "yes"; the three capabilities below are all fixed from it at
      // construction.
      var isContainer = Json.GetString(attributes, "guarded", null) != "yes";
      IsMultiline = Json.GetString(attributes, "multiline", null) == "yes";
      CanChangeType = isContainer;
      CanDelete = isContainer;
      CanEditLabel = isContainer;

      // Falls back to "new field" when the field has no title yet.
      AccessibleValueName = Title ?? "new field";
      OnPropertyChanged(_AccessibleValueNameChangedEventArgs);
    }

    protected string FilterForClipboard(string value) {
      // A SectionFieldRam is rebuilt from FieldJson on each call. With no filter or a null value,
      // the input is returned unchanged; otherwise only the allowed characters are kept.
      var ram = new SectionFieldRam(FieldJson);
      if (!string.IsNullOrEmpty(ram.ClipboardFilter) && value != null) {
        value = value.KeepAllowedCharactersOnly(ram.ClipboardFilter);
      }
      return value;
    }
  }
}
