/*
 * Whether an item is not shown, viewed or edited.
 */
namespace TalroNix.OnePassword.ObjectModel {
    public enum ItemDisplayModes {
        None,
        View,
        Edit
    }
}
