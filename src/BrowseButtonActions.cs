/*
 * String keys for what a browse button does: open the internal browser and fill, or open an
 * external one, optionally copying the password or user name.
 */
namespace TalroNix.OnePassword {
    public static class BrowseButtonActions {
        public const string OpenInternalBrowserAndFill = "OpenInternalBrowserAndFill";
        public const string OpenExternalBrowserAndCopyPassword = "OpenExternalBrowserAndCopyPassword";
        public const string OpenExternalBrowserAndCopyUserName = "OpenExternalBrowserAndCopyUserName";
        public const string OpenExternalBrowser = "OpenExternalBrowser";
    }
}
