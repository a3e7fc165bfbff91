using System;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword.ObjectModel
{
	/// <summary>
	/// An item as one of the vault formats stores it (team, OPV and AKC): the JSON
	/// and the fields that every format has, each read and written where its format keeps it.
	/// </summary>
	internal abstract class ItemJson
	{
		public JObject Json { get; }

		protected ItemJson(JObject json)
		{
			Json = json ?? throw new ArgumentNullException(nameof(json));
		}

		public abstract string Uuid { get; set; }
		public abstract string TemplateUuid { get; set; }
		public abstract long FavoriteIndex { get; set; }
		public abstract long UpdatedAt { get; set; }
		public abstract long CreatedAt { get; set; }
		public abstract bool IsTrashed { get; set; }

		/// <summary>
		/// The formats mark a flag with "Y"; anything else, or no value, is false.
		/// </summary>
		protected static bool IsTrue(string value)
		{
			return value == "Y";
		}
	}
}
