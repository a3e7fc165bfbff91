/*
 * An e-mail variant of the URL field: text handling is inherited, and SafeUrl passes "mailto:" to
 * UrlTools.GetSafeUrl.
 */
using Newtonsoft.Json.Linq;
namespace TalroNix.OnePassword {
  internal sealed class SectionEmailFieldPart : SectionUrlFieldPart {
    public override string SafeUrl { get => UrlTools.GetSafeUrl(Text, "mailto:"); }
    public SectionEmailFieldPart(SectionPart sectionPart, JObject fieldJson) : base(sectionPart, fieldJson) {
    }
  }
}
