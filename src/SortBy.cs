/*
 * Names item sort orders by fixed value; Title is zero, the default.
 */
namespace TalroNix.OnePassword
{
    internal enum SortBy
    {
        Title = 0,
        Created = 1,
        Modified = 2,
        Vault = 3,
        Category = 4
    }
}
