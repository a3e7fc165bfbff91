/*
 * Item overview data: title, extra info, icon, URLs, tags, traits, scope, password strength,
 * autosubmit and presentation category.
 */
using System.Collections.Generic;

namespace TalroNix.OnePassword.Rams
{
    public sealed class OverviewRam
    {
        public string Title;
        public string AdditionalInfo;
        public IconRam Icon;
        public string PrimaryUrl;
        /// <summary>
        /// These three lists are created with the object and are readonly, so callers add to them
        /// rather than replace them.
        /// </summary>
        public readonly List<UrlRam> Urls = new List<UrlRam>();
        public readonly List<string> Tags = new List<string>();
        public readonly List<string> Traits = new List<string>();
        public Scopes Scope;
        public byte PasswordStrength;
        public Autosubmits Autosubmit;
        public string PresentationCategoryUuid;
        public PresentationCategoryRam PresentationCategory;
    }
}
