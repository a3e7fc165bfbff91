/*
 * Holds an item's overview and details JSON, and counts the item as decrypted only when both are
 * non-null.
 */
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
    internal readonly struct ImDecryptedItem
    {
        public readonly JObject OverviewJson;
        public readonly JObject DetailsJson;

        public bool IsSuccessfull => OverviewJson != null && DetailsJson != null;

        public ImDecryptedItem(JObject overview, JObject details)
        {
            OverviewJson = overview;
            DetailsJson = details;
        }

        /// <summary>
        /// The default value leaves both JSON fields null, so IsSuccessfull is false for it.
        /// </summary>
        public static ImDecryptedItem Empty = default;
    }
}
