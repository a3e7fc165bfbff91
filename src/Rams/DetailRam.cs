/*
 * Item detail data. The three lists are created with the object and are readonly, so they are
 * never null, but their contents can change.
 */
using System.Collections.Generic;

namespace TalroNix.OnePassword.Rams
{
    public sealed class DetailRam
    {
        public string Password;
        public readonly List<PasswordHistoryRam> PasswordHistory = new List<PasswordHistoryRam>();
        public string Notes;
        public HtmlFormRam HtmlForm;
        public readonly List<LoginFieldRam> LoginFields = new List<LoginFieldRam>();
        public readonly List<SectionRam> Sections = new List<SectionRam>();
        public DocumentAttributesRam DocumentAttributes;
    }
}
