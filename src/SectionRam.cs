/*
 * A named, titled section of fields. Fields is created with the object and is never null, and a
 * null json leaves it empty.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using TalroNix.OnePassword.Jsons;

namespace TalroNix.OnePassword
{
    public sealed class SectionRam
    {
        public string Name;
        public string Title;
        public readonly List<SectionFieldRam> Fields = new List<SectionFieldRam>();

        public SectionRam()
        {
        }

        public SectionRam(JObject json)
        {
            if (json != null) this.Load(json);
        }
    }
}
