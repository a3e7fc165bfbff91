/*
 * A section of an item, wrapping one object in the detail JSON's "sections" array. It shares a
 * single flat Parts list with the rest of the item, so fields belong to it through IFromSection
 * rather than by nesting. Delete removes the section JSON and each part whose SectionPart is this
 * section, including the section itself. Moves pass SectionJson and the shared list to the base
 * helpers.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
namespace TalroNix.OnePassword {

  internal sealed class SectionPart : Part, IFocusOnLoad, IDeleteable, IFromSection {
    private readonly JObject DetailJson;

    public PartFactory PartFactory { get; }

    public JObject SectionJson { get; }

    public ObservableCollection<Part> Parts { get; }

    private static readonly PropertyChangedEventArgs _TitleChangedEventArgs = new PropertyChangedEventArgs("Title");

    public string Title {
      get => Json.GetString(SectionJson, "title", null);
      set {
        if (Title != value) {
          // Unlike the other title setters, this one writes the value as given, without
          // substituting "" for null.
          SectionJson["title"] = value;
          OnPropertyChanged(_TitleChangedEventArgs);
        }
      }
    }

    private static readonly PropertyChangedEventArgs _CanDeleteChangedEventArgs = new PropertyChangedEventArgs("CanDelete");

    private bool _CanDelete;

    /// <summary>
    /// Defaults to false; SectionPlaceholderPart.Create sets it to true on new sections.
    /// </summary>
    public bool CanDelete {
      get { return _CanDelete; }
      set {
        if (_CanDelete != value) {
          _CanDelete = value;
          OnPropertyChanged(_CanDeleteChangedEventArgs);
        }
      }
    }

    public void Delete() {
      if (DetailJson["sections"] is JArray sections) {
        sections.Remove(SectionJson);
      }
      // The loop runs backwards so RemoveAt does not shift indexes that are still to be visited.
      for (var i = Parts.Count - 1; 0 <= i; i--) {
        // Matches this section's field parts and the section itself, because its explicit
        // IFromSection implementation returns this.
        if ((Parts[i] as IFromSection)?.SectionPart == this) {
          Parts.RemoveAt(i);
        }
      }
    }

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

    public SectionPart(PartFactory partFactory, ObservableCollection<Part> parts, JObject detailJson, JObject sectionJson) {
      AccessibleValueName = "section";
      PartFactory = partFactory ?? throw new ArgumentNullException("partFactory");
      Parts = parts ?? throw new ArgumentNullException("parts");
      SectionJson = sectionJson ?? throw new ArgumentNullException("sectionJson");
      DetailJson = detailJson ?? throw new ArgumentNullException("detailJson");
    }

    public void MoveUp(FocusOnLoad focusOnLoad) => MoveUp(SectionJson, Parts, focusOnLoad);

    public void MoveDown(FocusOnLoad focusOnLoad) => MoveDown(SectionJson, Parts, focusOnLoad);

    /// <summary>
    /// Lets the section count as a member of itself in Delete's removal loop.
    /// </summary>
    SectionPart IFromSection.SectionPart => this;
  }
}
