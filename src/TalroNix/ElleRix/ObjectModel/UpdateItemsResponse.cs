/*
 * Turns the JSON reply to an item update into a success flag, a content version, new versions
 * keyed by item and failure reasons keyed by item. A null reply sets IsSuccess false and leaves
 * both dictionaries empty.
 */
using TalroNix.OnePassword;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace TalroNix.ElleRix.ObjectModel
{
	public sealed class UpdateItemsResponse
	{
		public bool IsSuccess { get; }
		public long ContentVersion { get; }
		public Dictionary<string, long> UpdatedItemVersions { get; }
		public Dictionary<string, string> FailedItemReasons { get; }

		public UpdateItemsResponse(JObject json)
		{
			IsSuccess = json != null;

			// A missing "contentVersion" becomes 0.
			ContentVersion = json.GetLong("contentVersion") ?? 0;

			var obj = json?["updatedItems"] as JObject;
			// When "updatedItems" is missing or is not an object, an empty dictionary is used;
			// otherwise each property name maps to its numeric value.
			UpdatedItemVersions = obj?.OfType<JProperty>().ToDictionary(j => j.Name, j => j.Value.Value<long>()) ?? new Dictionary<string, long>();

			obj = json?["failedItems"] as JObject;
			FailedItemReasons = obj?.OfType<JProperty>().ToDictionary(j => j.Name, j => j.Value.Value<string>()) ?? new Dictionary<string, string>();
		}
	}
}
