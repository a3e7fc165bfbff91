/*
 * Previews an OPVault folder and can register it as a local vault. LoadPreviewAsync must run
 * first: it reads default\profile.js for the salt, the iteration count, the two encrypted keys and
 * the icon. TryCreate then derives the profile key from a password and decrypts the master and
 * overview keys. It returns null if the app key is missing or either key fails to decrypt. On
 * success it stores a new vault row and an access row with a random vault key, and returns the row
 * id.
 */
using System;
using TalroNix.OnePassword.Core.LocalDatabase;
using TalroNix.OnePassword.Framework;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword.ObjectModel
{
	internal sealed class OpvFolderVaultPreview : FolderVaultPreview
	{
		private readonly ILogger Logger;

		private byte[] EncryptedMasterKey;
		private byte[] EncryptedOverviewKey;
		private byte[] Salt;
		private uint Iterations;

		public OpvFolderVaultPreview(ILogger logger, long accountId, string path, string displayPath) : base(accountId, path, displayPath)
		{
			Logger = logger ?? throw new ArgumentNullException(nameof(logger));
		}

		public override async System.Threading.Tasks.Task LoadPreviewAsync()
		{
			// The profile file is read and parsed on a worker thread, using a parser for
			// JavaScript-wrapped JSON.
			var json = await System.Threading.Tasks.Task.Run(() => Json.TryParseFromJavaScript(FolderVaultSyncActivity.ReadFile(new System.IO.FileInfo(System.IO.Path.Combine(this.Path, @"default\profile.js")))));
			if (json == null)
			{
				Logger.LogError("Failed to find profile.js in {displayPath}.", DisplayPath);
				return;
			}

			this.Salt = Json.GetString(json, "salt")?.ToBytesFromBase64();
			// A missing "iterations" becomes 0, which is treated below as missing key data.
			this.Iterations = (uint) (Json.GetLong(json, "iterations") ?? 0);
			this.EncryptedMasterKey = Json.GetString(json, "masterKey")?.ToBytesFromBase64();
			this.EncryptedOverviewKey = Json.GetString(json, "overviewKey")?.ToBytesFromBase64();
			this.IconBytes = Json.GetString(json, "iconData")?.ToBytesFromBase64();
			// Fields that were found stay assigned even when this check fails and logs an error.
			if (this.Salt == null || this.EncryptedMasterKey == null || this.EncryptedOverviewKey == null || this.Iterations == 0)
			{
				Logger.LogError(@"{displayPath}\default\profile.js is missing keys information.", DisplayPath);
				return;
			}
		}

		public override long? TryCreate(string password, OpvKey appKey)
		{
			if (appKey == null)
			{
				Logger.LogError("{displayPath} will not save vault as app key is unavailable.", DisplayPath);
				return null;
			}
			// A null salt means the preview never loaded key data.
			if (this.Salt == null) return null;
			// The profile key is derived from the password with the stored salt and iteration
			// count.
			var profileKey = OpvKey.CreateFromMasterPassword(password, Salt, Iterations);
			var masterKeySymetricKey = profileKey.GetMasterKey(this.EncryptedMasterKey);
			// A null here from either key means decryption failed, for example after a wrong
			// password, and nothing is written.
			if (masterKeySymetricKey == null) return null;
			var overviewKey = profileKey.GetOverviewKey(this.EncryptedOverviewKey);
			if (overviewKey == null) return null;

			using (var context = new LocalContext())
			{
				var now = DateTimeOffset.Now.ToUnixTimeSeconds();
				var vaultRow = new VaultRow
				{
					AccountId = this.AccountId,
					Uuid = Uuid.CreateShort(),
					Type = "#opv",
					CreatedAt = now,
					UpdatedAt = now
				};

				// Each new vault gets its own random A256GCM key, and the vault's short uuid
				// serves as the key id.
				var vaultKey = new SymmetricKey(vaultRow.Uuid, "A256GCM", Cryptography.GenerateRandom(SymmetricKey.KeySize));

				// The attributes hold the folder locations and the raw data of the decrypted
				// master and overview keys, and they are stored only in encrypted form.
				var attrs = new JObject
				{
					["name"] = this.Title,
					["opv"] = new JObject
					{
						["path"] = this.Path,
						["displayPath"] = this.DisplayPath,
						["masterKey"] = masterKeySymetricKey.GetData().ToBase64(),
						["overviewKey"] = overviewKey.GetData().ToBase64()
					}
				};
				// The avatar is set to the vault's uuid only when profile.js supplied icon data.
				if (IconBytes?.Length > 0)
				{
					attrs["avatar"] = vaultRow.Uuid;
				}

				vaultRow.EncAttrs = vaultKey.Encrypt(attrs).ToString(Newtonsoft.Json.Formatting.None);

				var vaultAccessRow = new VaultAccessRow
				{
					AccountId = this.AccountId,
					Vault = vaultRow,
					Acl = 13632560,
					CreatedAt = now,
					UpdatedAt = now,
					EncVaultKey = appKey.EncryptAsWithAppKey(vaultKey.ToJson().ToString(Newtonsoft.Json.Formatting.None)).ToString()
				};

				context.VaultAccess.Add(vaultAccessRow);
				context.Vaults.Add(vaultRow);
				context.SaveChanges(true);
				// The Id is read after SaveChanges, once the database has assigned it.
				return vaultRow.Id;
			}
		}
	}
}
