/*
 * Maps the ItemJson properties onto an item's JObject using team-account field names, converting
 * between the stored values and the numbers and flags the base class exposes. Missing fields read
 * as 0 or false, and setting FavoriteIndex or IsTrashed back to its default removes the field.
 * Timestamps are stored as ISO 8601 round-trip strings but read and written as Unix seconds.
 */
using Newtonsoft.Json.Linq;
using System;

namespace TalroNix.OnePassword.ObjectModel
{
	internal sealed class TeamItemJson : ItemJson
	{
		public override string Uuid
		{
			get => (string)Json["uuid"];
			set => Json["uuid"] = value;
		}

		public override string TemplateUuid
		{
			get => (string)Json["templateUuid"];
			set => Json["templateUuid"] = value;
		}

		public override long FavoriteIndex
		{
			get => (long?)Json["faveIndex"] ?? 0L;
			set
			{
				// Removing the field on zero keeps "absent" and "zero" equivalent, matching the
				// getter's default.
				if (value == 0L) Json.Remove("faveIndex");
				else Json["faveIndex"] = value;
			}
		}

		public override long UpdatedAt
		{
			get => GetUnixSeconds(Json["updatedAt"]);
			// The Unix seconds are turned into a DateTimeOffset and written in the "o" round-trip
			// format.
			set => Json["updatedAt"] = UnixSeconds.ToDateTimeOffset(value)?.ToString("o");
		}

		public override long CreatedAt
		{
			get => GetUnixSeconds(Json["createdAt"]);
			set => Json["createdAt"] = UnixSeconds.ToDateTimeOffset(value)?.ToString("o");
		}

		public override bool IsTrashed
		{
			get => IsTrue((string)Json["trashed"]);
			set
			{
				// Only "Y" is ever written, and clearing the flag removes the field instead of
				// storing a false value.
				if (value) Json["trashed"] = "Y";
				else Json.Remove("trashed");
			}
		}

		public JObject EncryptedDetailsJson
		{
			get => Json["encDetails"] as JObject;
			set => Json["encDetails"] = value;
		}

		public JObject EncryptedOverviewJson
		{
			get => Json["encOverview"] as JObject;
			set => Json["encOverview"] = value;
		}

		public int ItemVersion
		{
			get => (int?)Json["itemVersion"] ?? 0;
			set => Json["itemVersion"] = value;
		}

		public TeamItemJson(JObject json) : base(json)
		{
		}

		/// <summary>
		/// A missing or null token casts to a null DateTimeOffset, so both read as 0 seconds.
		/// </summary>
		private long GetUnixSeconds(JToken token) => ((DateTimeOffset?)token)?.ToUnixTimeSeconds() ?? 0L;
	}
}
