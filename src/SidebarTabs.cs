/*
 * Names sidebar tabs by fixed index; Categories is zero, the default.
 */
namespace TalroNix.OnePassword
{
    internal enum SidebarTabs
    {
        Categories = 0,
        Tags = 1,
        Security = 2
    }
}
