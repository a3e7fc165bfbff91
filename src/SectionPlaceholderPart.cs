/*
 * A "new section" entry in the shared parts list. Assigning Title creates a section, while the
 * getter always returns null, so the entry shows empty. Create adds the section JSON to the
 * details "sections" array, creating the array if needed. It then inserts the section part and a
 * field placeholder at its own position, pushing itself down.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.ObjectModel;
namespace TalroNix.OnePassword {
  internal sealed class SectionPlaceholderPart : Part {
    private readonly PartFactory PartFactory;

    private readonly JObject DetailJson;

    private readonly ObservableCollection<Part> Parts;

    public string Title { get => null; set => Create(value); }

    public SectionPlaceholderPart(PartFactory partFactory, JObject detailJson, ObservableCollection<Part> parts) {
      AccessibleValueName = "section";
      PartFactory = partFactory ?? throw new ArgumentNullException("partFactory");
      DetailJson = detailJson ?? throw new ArgumentNullException("detailJson");
      Parts = parts ?? throw new ArgumentNullException("parts");
    }

    public SectionPart Create(string title) {
      // Returns null, creating nothing, when this placeholder is not in the list.
      var i = Parts.IndexOf(this);
      if(i < 0) {
        return null;
      }
      title = title ?? "";
      var sectionJson = new JObject() {
        ["name"] = $"Section_{Uuid.CreateShort()}",
        ["title"] = title,
        ["fields"] = new JArray()
      };
      if (!(DetailJson["sections"] is JArray sections)) {
        sections = new JArray();
        DetailJson["sections"] = sections;
      }
      sections.Add(sectionJson);
      // Title already matches the JSON, so the initializer's Title assignment neither rewrites nor
      // notifies.
      var section = new SectionPart(PartFactory, Parts, DetailJson, sectionJson) {
        FocusOnLoad = FocusOnLoad.Value,
        Title = title,
        CanDelete = true
      };
      // Both inserts use the same index. For a placeholder at 4, this gives the section at 4, its
      // field placeholder at 5 and this placeholder at 6.
      Parts.Insert(i, new SectionFieldPlaceholderPart(section, Parts));
      Parts.Insert(i, section);
      return section;
    }
  }
}
