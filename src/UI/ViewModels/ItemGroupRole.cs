namespace TalroNix.OnePassword.UI.ViewModels
{
  internal enum ItemGroupRole
  {
    /// <summary>
    /// Default value, used where a group has no matched lead item.
    /// </summary>
    None,

    /// <summary>
    /// Group lead by exact match, i.e. with given URI.
    /// </summary>
    ExactMatch,

    /// <summary>
    /// Group lead close match, i.e. same domain, but different TLD.
    /// </summary>
    CloseMatch,
  }
}
