/*
 * Imports a folder-based vault. LoadPreviewAsync reads the encrypted key list from the folder's
 * encryptionKeys.js into Keys. TryCreate then decrypts those keys with the user's password and
 * stores them in a new local vault row, so it finds nothing unless LoadPreviewAsync has filled
 * Keys first. The decrypted keys are base64-encoded into attributes encrypted with a fresh random
 * vault key. That vault key is itself saved encrypted with the app key in a vault access row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalroNix.OnePassword.Core.LocalDatabase;
using TalroNix.OnePassword.Framework;

namespace TalroNix.OnePassword.ObjectModel
{
    internal sealed class AkcFolderVaultPreview : FolderVaultPreview
    {
        private readonly ILogger Logger;

        /// <summary>
        /// Encrypted keys are indexed by their identifier, so a repeated identifier in the file
        /// overwrites the earlier entry.
        /// </summary>
        private readonly Dictionary<string, EncryptedAkcKey> Keys = new Dictionary<string, EncryptedAkcKey>();

        public AkcFolderVaultPreview(ILogger logger, long accountId, string path, string displayPath)
            : base(accountId, path, displayPath)
        {
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public override async Task LoadPreviewAsync()
        {
            // Read json data of encryption keys.
            JObject json = await Task.Run(() => Json.TryParse(FolderVaultSyncActivity.ReadFile(new FileInfo(System.IO.Path.Combine(Path, "data\\default\\encryptionKeys.js")))));

            if (json == null)
            {
                // Keys is left as it was, which on a first load means TryCreate later finds no
                // keys and returns null.
                Logger.LogError("Failed to find encryptionKeys.js in {displayPath}.", DisplayPath);

                return;
            }

            foreach (JObject keyJson in json["list"].OfType<JObject>())
            {
                // A missing iterations value defaults to 10000 rounds.
                var encAkcKey = new EncryptedAkcKey
                {
                    Data = Json.GetString(keyJson, "data"),
                    Validation = Json.GetString(keyJson, "validation"),
                    Iterations = (uint?)keyJson["iterations"] ?? 10000u,
                    SecurityLevel = Json.GetString(keyJson, "level"),
                };

                string id = (string)keyJson["identifier"];

                Keys[id] = encAkcKey;
            }
        }

        public override long? TryCreate(string password, OpvKey appKey)
        {
            if (appKey == null)
            {
                Logger.LogWarning("{displayPath} will not save vault as app key is unavailable.", DisplayPath);

                return null;
            }

            var keys = new Dictionary<string, AkcKey>();

            foreach (KeyValuePair<string, EncryptedAkcKey> item in Keys)
            {
                // Each key is tried first with its own iteration count and then with 1000. A key
                // that fails both is skipped, so the vault can still be created from the keys that
                // did decrypt.
                AkcKey decrypted = AkcKey.TryCreate(item.Value.Data, item.Value.Validation, password, item.Value.Iterations);

                if (decrypted == null)
                {
                    Logger.LogWarning("{displayPath} is failed to decrypt AKC key {key}, trying with 1000 iterations.", DisplayPath, item.Key);

                    // Try old security level (1000).
                    decrypted = AkcKey.TryCreate(item.Value.Data, item.Value.Validation, password, 1000u);

                    if (decrypted == null)
                    {
                        Logger.LogWarning("{displayPath} has invalid AKC key {key}!", DisplayPath, item.Key);

                        continue;
                    }
                }

                keys[item.Key] = decrypted;

                if (item.Value.SecurityLevel != null)
                {
                    // The same decrypted key is also stored under its security level name. For
                    // example, identifier A1 with level SL5 gives two entries from one key, so
                    // keys.Count can exceed the number of keys decrypted. A level equal to another
                    // key's identifier overwrites that entry.
                    keys[item.Value.SecurityLevel] = decrypted;
                }
            }

            Logger.LogInformation("{keysCount} AKC keys for {path}.", keys.Count, Path);

            // If no key decrypted, no vault row is written.
            if (keys.Count <= 0)
            {
                return null;
            }

            using (var db = new LocalContext())
            {
                long now = DateTimeOffset.Now.ToUnixTimeSeconds();

                var row = new VaultRow
                {
                    AccountId = AccountId,
                    Uuid = Uuid.CreateShort(),
                    Type = "#akc",
                    CreatedAt = now,
                    UpdatedAt = now,
                };

                // This fresh random key, tagged with the row's Uuid, encrypts the attributes
                // below. It is saved here only through the access row, encrypted with the app key.
                var rowKey = new SymmetricKey(row.Uuid, "A256GCM", Cryptography.GenerateRandom(SymmetricKey.KeySize));

                var keysJson = new JObject();

                foreach (KeyValuePair<string, AkcKey> kvp in keys)
                {
                    keysJson[kvp.Key] = kvp.Value.KeyData.ToBase64();
                }

                var attrs = new JObject
                {
                    ["name"] = Title,
                    ["akc"] = new JObject
                    {
                        ["path"] = Path,
                        ["displayPath"] = DisplayPath,
                        ["keys"] = keysJson
                    }
                };

                row.EncAttrs = rowKey.Encrypt(attrs).ToString(Formatting.None);

                // The access row refers to the vault through its Vault navigation property rather
                // than an id. The vault's Id is read only after SaveChanges.
                var rowAccess = new VaultAccessRow
                {
                    AccountId = AccountId,
                    Vault = row,
                    Acl = 13632560L,
                    CreatedAt = now,
                    UpdatedAt = now,
                    EncVaultKey = appKey.EncryptAsWithAppKey(rowKey.ToJson().ToString(Formatting.None)).ToString()
                };

                db.VaultAccess.Add(rowAccess);

                db.Vaults.Add(row);

                db.SaveChanges(acceptAllChangesOnSuccess: true);

                // Id is read after SaveChanges, by which point the database has assigned it.
                return row.Id;
            }
        }

        /// <summary>
        /// Holds one entry of encryptionKeys.js as read, still encrypted. Data and Validation are
        /// the base64 strings that AkcKey.TryCreate decodes.
        /// </summary>
        private class EncryptedAkcKey
        {
            public string Data;

            public string Validation;

            public uint Iterations;

            public string SecurityLevel;
        }
    }
}
