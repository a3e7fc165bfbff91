/*
 * The result of decrypting an item. It counts as successful only when Json, Overview and Details
 * are all set; Empty gives a failed result that carries just the id.
 */
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword.ObjectModel
{
    internal struct DecryptItemResult
    {
        public long Id;
        public ItemJson Json;
        public ItemOverview Overview;
        public JObject Details;
        public bool IsSuccessfull => Json != null && Overview != null && Details != null;

        public static DecryptItemResult Empty(long id) => new DecryptItemResult { Id = id };
    }
}
