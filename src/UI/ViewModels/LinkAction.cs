/*
 * Enumerates link-triggered actions; emptying the trash is the only member.
 */
namespace TalroNix.OnePassword.UI.ViewModels
{
  internal enum LinkAction
  {
    EmptyTrash
  }
}
