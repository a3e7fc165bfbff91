/*
 * Names the keys by which view-model items can be sorted.
 */
namespace TalroNix.OnePassword.UI.ViewModels
{
  public enum SortBy
  {
    Title,
    Created,
    Modified,
    Vault,
    Category
  }
}
