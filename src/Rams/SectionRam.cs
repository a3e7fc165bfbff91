using System.Collections.Generic;

namespace TalroNix.OnePassword.Rams
{
    /// <summary>
    /// Named section whose Fields list is readonly and never null.
    /// </summary>
    public sealed class SectionRam
    {
        public string Name;
        public string Title;
        public readonly List<SectionFieldRam> Fields = new List<SectionFieldRam>();
    }
}
