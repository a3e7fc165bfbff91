/*
 * A presentation category record with a title and an icon name.
 */
namespace TalroNix.OnePassword.Rams
{
    public sealed class PresentationCategoryRam
    {
        public string Title;
        public string IconName;
    }
}
