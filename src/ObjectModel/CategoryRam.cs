/*
 * Holds a category's id, uuid and singular and plural names. They are copied either from a
 * database row or, when no row is available, built as the placeholder "Category {uuid}" for both
 * names.
 */
using TalroNix.OnePassword.Core.LocalDatabase;

namespace TalroNix.OnePassword.ObjectModel
{
    public sealed class CategoryRam
    {
        /// <summary>
        /// The row is dereferenced directly, so it must not be null.
        /// </summary>
        public CategoryRam(CategoryRow row)
        {
            Id = row.Id;
            Uuid = row.Uuid;
            SingularName = row.SingularName;
            PluralName = row.PluralName;
        }

        public CategoryRam(long id, string uuid)
        {
            Id = id;
            Uuid = uuid;
            SingularName = $"Category {Uuid}";
            PluralName = $"Category {Uuid}";
        }

        public long Id { get; }
        public string Uuid { get; }
        public string SingularName { get; }
        public string PluralName { get; }
    }
}
