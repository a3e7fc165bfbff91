/*
 * Keeps a team vault's decrypted state and builds new encrypted items for it. Refresh takes the
 * first access row, derives permissions and decrypts the vault key with the account's encryption.
 * It then uses that key to decrypt the vault attributes into title, subtitle and an avatar that is
 * fetched on the UI thread. CreateItemJsonFromTemplate finds the template's category in the local
 * database, builds overview and details JSON, and encrypts both with VaultKey, so VaultKey must
 * already be set, as Refresh does.
 */
using TalroNix.OnePassword.Core.LocalDatabase;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace TalroNix.OnePassword.ObjectModel
{
	internal sealed class TeamVaultData : VaultData
	{
		public TeamVaultData(VaultRow row) : base(row) { }

		public void Refresh(VaultRow vaultRow, bool isFrozenAccount)
		{
			// Only the first access entry is used; with none, VaultKey keeps whatever value it had
			// before.
			var vaultAccess = vaultRow.VaultAccess.FirstOrDefault();
			if (vaultAccess != null)
			{
				Permissions = new VaultPermissions(vaultAccess.Acl, isFrozenAccount);

				var jwe = new Jwe(vaultAccess.EncVaultKey);
				// A null Account.Data leaves VaultKey null, which the check below logs as a
				// decryption failure.
				var accountData = (TeamAccountData) Account.Data;
				VaultKey = accountData?.Encryption.DecryptSymmetricKey(jwe);
			}

			var vaultKey = VaultKey;
			if (vaultKey != null)
			{
				var attributes = new VaultAttributes(vaultKey.DecryptToJson(new Jwe(vaultRow.EncAttrs)));
				Title = OverrideVaultTitle(vaultRow.Type, attributes.Title);
				Subtitle = attributes.Description;

				// The avatar is requested only while IconBytes is null and is assigned
				// asynchronously, so it may still be null when Refresh returns.
				if (IconBytes == null)
				{
					The.AppHost.RunOnUIThread(async () => IconBytes = await Account.GetAvatarAsync(attributes.Avatar));
				}
			}
			else
			{
				Logger.LogError("Failed to decrypt vault key.");
			}
		}

		public DecryptItemResult CreateItemJsonFromTemplate(TeamTemplate template)
		{
			var result = new DecryptItemResult();

			// A null template or an unknown category returns the empty result unchanged.
			if (template == null)
			{
				return result;
			}

			Category category;
			using (var db = new LocalContext())
			{
				var categoryByUuid = Account.LoadCategories(db);
				categoryByUuid.TryGetValue(template.Uuid, out category);
			}

			if (category == null)
			{
				Logger.LogError("Failed to find category {templateUuid} to create new item.", template.Uuid);
				return result;
			}

			var overviewJson = (JObject) ItemOverview.Empty.Json.DeepClone();
			overviewJson = Import1Pif.CreateOverview(null, null, overviewJson, null, tags => { });

			// Only templates "001" and "005" get an empty url string and an empty URLs array in
			// the overview.
			if (template.Uuid == "001" || template.Uuid == "005")
			{
				overviewJson["url"] = "";
				overviewJson["URLs"] = new JArray();
			}

			result.Overview = new ItemOverview(overviewJson) { Title = template.SingularName };

			var detailsJson = (JObject) template.SampleItemDetailsJson.DeepClone();
			detailsJson = Import1Pif.CreateDetails(App.Current.Workspace.GetAccount(Account.Id)?.TryGetCategory(category.Uuid), null, detailsJson);
			result.Details = detailsJson;

			var jwsHeaderJson = new JObject
			{
				["encryptedBy"] = VaultKey.Id,
				["itemVersion"] = 0
			};

			// Created and updated times share one Unix-seconds value, so a new item starts with
			// both equal.
			var now = DateTimeOffset.Now.ToUnixTimeSeconds();
			result.Json = CreateItemJson(jwsHeaderJson);
			result.Json.Uuid = Uuid.CreateShort();
			result.Json.CreatedAt = now;
			result.Json.UpdatedAt = now;
			result.Json.TemplateUuid = template.Uuid;
			((TeamItemJson) result.Json).EncryptedOverviewJson = VaultKey.Encrypt(result.Overview.Json);
			((TeamItemJson) result.Json).EncryptedDetailsJson = VaultKey.Encrypt(result.Details);

			return result;
		}

		public ItemJson CreateItemJson(JObject json) => json != null ? new TeamItemJson(json) : null;

		private static string OverrideVaultTitle(string vaultType, string vaultTitle)
		{
			switch (vaultType)
			{
				// For types "P" and "E" an empty title falls back to a fixed name, for example
				// type "P" with "" gives "Personal"; other types keep the title as is.
				case "P": return vaultTitle.IsNullOrEmpty() ? "Personal" : vaultTitle;
				case "E": return vaultTitle.IsNullOrEmpty() ? "Shared" : vaultTitle;
				default: return vaultTitle;
			}
		}
	}
}
