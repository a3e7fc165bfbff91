/*
 * Sort keys with fixed numbers: title, template, vault, created, modified.
 */
namespace TalroNix.OnePassword.ObjectModel {
    public enum SortRules{
		Title= 0,
		Template= 1,
		Vault=  2,
		Created= 3,
		Modified= 4,
	}
}
