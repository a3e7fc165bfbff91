/*
 * Maps the fields of an OPVault item onto the common ItemJson properties and checks the item's
 * HMAC. The signature covers every top-level key except "hmac", sorted by key, with each key's
 * UTF-8 bytes followed by its value's bytes. The result is keyed with the overview key's
 * validation key.
 */
using System.Collections.Generic;
using System.Linq;
using TalroNix.OnePassword.Framework;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword.ObjectModel
{
	internal sealed class OpvItemJson : ItemJson
	{
		public OpvItemJson(JObject json) : base(json)
		{
		}

		public override string Uuid
		{
			get => (string) Json["uuid"];
			set => Json["uuid"] = value;
		}

		public override string TemplateUuid
		{
			get => (string) Json["category"];
			set => Json["category"] = value;
		}

		public override long FavoriteIndex
		{
			get
			{
				// A missing or unparsable "fave" reads as 0.
				long.TryParse(Json["fave"]?.ToString(), out var favoriteIndex);
				return favoriteIndex;
			}

			set
			{
				// Setting 0 removes the key, so reads and writes agree that 0 means "not a
				// favorite".
				if (value == 0)
				{
					Json.Remove("fave");
				}
				else
				{
					Json["fave"] = value;
				}
			}
		}

		public override long UpdatedAt
		{
			// A missing timestamp reads as 0.
			get => (long?) Json["updated"] ?? 0;
			set => Json["updated"] = value;
		}

		public override long CreatedAt
		{
			get => (long?) Json["created"] ?? 0;
			set => Json["created"] = value;
		}

		public override bool IsTrashed
		{
			get => IsTrue((string) Json["trashed"]);
			set
			{
				// Trashed items carry the string "Y"; clearing the flag removes the key rather
				// than storing a negative value.
				if (value) Json["trashed"] = "Y"; else Json.Remove("trashed");
			}
		}

		public bool VerifySignature(OpvKey overviewKey)
		{
			var calculatedHmac = GetSignature(overviewKey);
			// The check fails when the signature cannot be computed or when "hmac" is missing or
			// not base64.
			if (calculatedHmac == null) return false;

			var storedHmac = ((string)Json["hmac"]).ToBytesFromBase64();
			if (storedHmac == null) return false;

			return calculatedHmac.Compare(storedHmac);
		}

		private byte[] GetSignature(OpvKey overviewKey)
		{
			if (Json == null) return null;

			var keyValues = new List<byte>();

			// For {"uuid":"A","trashed":"Y","hmac":"..."} the signed bytes are "trashedYuuidA".
			foreach (var item in
				from i in Json.Cast<KeyValuePair<string, JToken>>()
				where i.Key != "hmac"
				orderby i.Key
				select i)
			{
				string value;
				if (item.Value.Type == JTokenType.Boolean)
				{
					// Booleans are signed as "1" or "0"; other values use their JToken string
					// conversion.
					value = (bool) item.Value ? "1" : "0";
				}
				else
				{
					value = (string) item.Value;
				}

				keyValues.AddRange(item.Key.ToBytesFromUtf8());
				keyValues.AddRange(value.ToBytesFromUtf8());
			}

			return Cryptography.HmacSha256(overviewKey.ValidationKey, keyValues.ToArray());
		}
	}
}
