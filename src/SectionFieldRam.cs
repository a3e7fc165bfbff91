/*
 * One field of an item section, with its kind, name, title, input hints, flags and a value, filled
 * from JSON when json is not null.
 */
using Newtonsoft.Json.Linq;
using TalroNix.OnePassword.Jsons;

namespace TalroNix.OnePassword
{
    public sealed class SectionFieldRam
    {
        public SectionFieldKinds Kind;
        public string Name;
        public string Title;
        public string ClipboardFilter;
        public string Keyboard;
        public string AutoCapitalization;
        public bool IsGuarded;
        public bool IsMultiline;
        public bool NoGenerate;
        public bool AutoCorrection;
        /// <summary>
        /// Value is typed as object, so readers must check its runtime type before using it.
        /// </summary>
        public object Value;

        public SectionFieldRam()
        {
        }

        public SectionFieldRam(JObject json)
        {
            if (json != null) this.Load(json);
        }
    }
}
