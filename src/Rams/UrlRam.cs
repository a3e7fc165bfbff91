/*
 * One URL entry with a label, the URL and its NakedDomain value.
 */
namespace TalroNix.OnePassword.Rams
{
    public sealed class UrlRam
    {
        public string Label;
        public string Url;
        public string NakedDomain;
    }
}
