/*
 * Shared helpers for importers that place items into a workspace vault. Folder trees become
 * path-style tag strings. Attachments are decrypted with candidate key functions and turned into
 * document items, which are then linked into the parent item's details JSON. Every encrypted blob
 * gets its own random symmetric key and nonce, and is queued on an OperationHistory that is
 * flushed before the row referring to it is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
	internal abstract class FolderVaultImport
	{
		protected WorkspaceAccount Account;
		protected WorkspaceVault Vault;

		public int Imported { get; protected set; }

		public static Dictionary<string, string> ComputeTagsFromFolders(Dictionary<string, Folder> folders)
		{
			var tagFromFolder = new Dictionary<string, string>();
			ComputeTagsFromFolders(folders, tagFromFolder);
			return tagFromFolder;
		}

		/// <summary>
		/// Writes into the given dictionary. An entry for the same folder Uuid is replaced, and
		/// other entries are kept.
		/// </summary>
		public static void ComputeTagsFromFolders(Dictionary<string, Folder> folders, Dictionary<string, string> tagFromFolder)
		{
			const int max = 50;
			var tagSB = new StringBuilder();
			var separator = The.Settings.TagLevelSeparator;
			if (string.IsNullOrWhiteSpace(separator))
			{
				separator = "\\";
			}
			foreach (var folder in folders.Values)
			{
				var branch = folder;
				tagSB.Length = 0;
				// Walks up through the parents, prefixing each title, for at most 50 levels; the
				// cap also stops the walk if parent links form a cycle. With folder A as parent of
				// B and the default separator, B gets A\B.
				for (var i = 0; i < max; ++i)
				{
					if (tagSB.Length == 0)
					{
						tagSB.Append(branch.Title);
					}
					else
					{
						tagSB.Insert(0, branch.Title + separator);
					}
					// A parent Uuid that is not in the dictionary ends the walk, so the tag starts
					// at the last ancestor found.
					if (branch.ParentUuid == null || !folders.TryGetValue(branch.ParentUuid, out branch))
					{
						break;
					}
				}
				tagFromFolder[folder.Uuid] = tagSB.ToString();
			}
		}

		/// <summary>
		/// This is an iterator, so nothing runs until it is enumerated. The linked-items section is
		/// written into detailsJson only after the last row is yielded, so callers must enumerate
		/// to the end before serializing detailsJson.
		/// </summary>
		public static IEnumerable<ItemRow> CreateDocumentsFromAttachments(WorkspaceVault vault, IEnumerable<LocalAttachment> attachments, IEnumerable<Func<byte[], byte[]>> attachmentKeys, JObject detailsJson, JObject overviewJson, string importedTag, string itemUuid, string itemTitle)
		{
			var references = new List<(string documentItemUuid, string fileName)>();
			foreach (var attachment in attachments)
			{
				string fileName;
				if (attachment.Overview != null)
				{
					// Tries each key function in order and keeps the first output that parses as
					// JSON. If none parses, the attachment title becomes the file name.
					var attachmentOverview = attachmentKeys.Select(key => new
					{
						key,
						json = Json.TryParse(key(attachment.Overview)),
					}).Where(a => a.json != null).
						Select(a => a.json).
						FirstOrDefault();
					fileName = attachmentOverview != null ? attachmentOverview.GetString("filename") : attachment.Title;
				}
				else
				{
					fileName = attachment.Title;
				}
				// Content and icon each take the first non-null result, which may come from
				// different keys.
				var attachmentBytes = attachmentKeys.Select(x => x(attachment.Content)).FirstOrDefault(x => x != null);
				var iconBytes = attachmentKeys.Select(x => x(attachment.Icon)).FirstOrDefault(x => x != null);
				// An attachment whose content no key decrypts is skipped and gets neither a
				// document row nor a reference.
				if (attachmentBytes != null)
				{
					var documentItemRow = CreateDocumentItem(vault, fileName, attachmentBytes, iconBytes, attachment.CreatedAt, attachment.UpdatedAt, importedTag, itemUuid, itemTitle);
					references.Add((documentItemRow.Uuid, fileName));
					yield return documentItemRow;
				}
			}
			if (references.Count != 0)
			{
				var sections = detailsJson["sections"] as JArray;
				if (sections == null)
				{
					sections = new JArray();
					detailsJson["sections"] = sections;
				}
				// Reuses an existing section named linked items and creates it, or its fields
				// array, only when absent.
				var relatedItemsSection = sections.OfType<JObject>().FirstOrDefault(x => x.GetString("name") == "linked items");
				if (relatedItemsSection == null)
				{
					relatedItemsSection = new JObject
					{
						["name"] = "linked items",
						["title"] = "Related Items"
					};
					sections.Add(relatedItemsSection);
				}
				var relatedItemFields = relatedItemsSection["fields"] as JArray;
				if (relatedItemFields == null)
				{
					relatedItemFields = new JArray();
					relatedItemsSection["fields"] = relatedItemFields;
				}
				foreach (var (uuid, title) in references)
				{
					// A reference already pointing at this document is kept and only its value is
					// rewritten, so repeated runs add no duplicates. Otherwise a new field with a
					// fresh short Uuid is appended.
					var documentReference = relatedItemFields.OfType<JObject>().FirstOrDefault(x => x.GetString("k") == "reference" && x.GetString("v") == uuid);
					if (documentReference == null)
					{
						documentReference = new JObject
						{
							["k"] = "reference",
							["t"] = title,
							["n"] = Uuid.CreateShort()
						};
						relatedItemFields.Add(documentReference);
					}
					documentReference["v"] = uuid;
				}
			}
		}

		public static void ImportCustomIcon(WorkspaceVault vault, WorkspaceCategory category, string itemUuid, byte[] customIconBytes, JObject overviewJson)
		{
			// Null or empty icon bytes leave overviewJson untouched.
			if (customIconBytes?.Length > 0)
			{
				OperationHistory history = new OperationHistory("staging file upload");

				SymmetricKey symmetricKey = new SymmetricKey(Uuid.CreateShort(), "A256GCM", Cryptography.GenerateRandom(SymmetricKey.KeySize));
				var iconNonce = Cryptography.GenerateRandom(SymmetricKey.NonceSize);
				var iconEncryptedBytes = symmetricKey.EncryptBytes(customIconBytes, iconNonce);

				// Replaces any existing icons entry. The nonce and key JSON stored here are what
				// is needed to decrypt the uploaded bytes.
				overviewJson["icons"] = new JObject
				{
					["detail"] = new JObject
					{
						["nonce"] = iconNonce.ToBase64UrlEncoded(),
						["encryptionKey"] = symmetricKey.ToJson()
					}
				};

				WorkspaceItem item = new WorkspaceItem(vault, category, itemUuid);
				item.QueueForUpload(history, iconEncryptedBytes, placeholderOwnedIcon: true);

				history.Flush(true);
			}
		}

		/// <summary>
		/// Builds the row for a new document item with a fresh short Uuid. The optional icon and
		/// the content are each encrypted under a new key and nonce and queued for upload. The
		/// overview and details are encrypted with the vault key.
		/// </summary>
		protected static ItemRow CreateDocumentItem(WorkspaceVault vault, string fileName, byte[] attachmentBytes, byte[] iconBytes, long createdAt, long updatedAt, string importedTag, string itemUuid, string itemTitle)
		{
			var documentItemOverview = new JObject
			{
				["title"] = fileName,
			};
			if (importedTag != null)
			{
				documentItemOverview["tags"] = new JArray(importedTag);
			}

			var documentWorkspaceItem = new WorkspaceItem(vault, vault.WorkspaceAccount.TryGetCategory("006"), Uuid.CreateShort());

			var history = new OperationHistory("staging file upload");

			if (iconBytes?.Length > 0)
			{
				SymmetricKey symmetricKey = new SymmetricKey(Uuid.CreateShort(), "A256GCM", Cryptography.GenerateRandom(SymmetricKey.KeySize));
				var iconNonce = Cryptography.GenerateRandom(SymmetricKey.NonceSize);
				var iconEncryptedBytes = symmetricKey.EncryptBytes(iconBytes, iconNonce);

				documentItemOverview["icons"] = new JObject
				{
					["detail"] = new JObject
					{
						["nonce"] = iconNonce.ToBase64UrlEncoded(),
						["encryptionKey"] = symmetricKey.ToJson()
					}
				};

				documentWorkspaceItem.QueueForUpload(history, iconEncryptedBytes, placeholderOwnedIcon: true);
				history.Flush(true);
			}

			var documentSymmetricKey = new SymmetricKey(Uuid.CreateShort(), "A256GCM", Cryptography.GenerateRandom(SymmetricKey.KeySize));
			var documentNonce = Cryptography.GenerateRandom(SymmetricKey.NonceSize);
			var documentEncryptedBytes = documentSymmetricKey.EncryptBytes(attachmentBytes, documentNonce);
			// The integrity hash covers the encrypted bytes, not the plaintext.
			var documentHash = Cryptography.Sha256(documentEncryptedBytes);

			documentWorkspaceItem.QueueForUpload(history, documentEncryptedBytes, placeholderOwnedIcon: false);
			history.Flush(true);

			// The details point back to the parent item through a reference field, mirroring the
			// references CreateDocumentsFromAttachments adds to the parent, so the two items link
			// both ways.
			var documentDetails = new JObject
			{
				["documentAttributes"] = new JObject
				{
					["fileName"] = fileName,
					["unencryptedSize"] = attachmentBytes.Length,
					["encryptionKey"] = documentSymmetricKey.ToJson(),
					["nonce"] = documentNonce.ToBase64UrlEncoded(),
					["integrityHash"] = documentHash.ToBase64UrlEncoded(),
					["encryptedSize"] = documentEncryptedBytes.Length
				},
				["sections"] = new JArray(new JObject
				{
					["name"] = "linked items",
					["title"] = "Related Items",
					["fields"] = new JArray(new JObject
					{
						["k"] = "reference",
						["t"] = itemTitle ?? "",
						["n"] = Uuid.CreateShort(),
						["v"] = itemUuid
					})
				})
			};

			var itemRow = new ItemRow
			{
				Uuid = documentWorkspaceItem.ItemUuid,
				CategoryUuid = "006",
				CreatedAt = createdAt,
				UpdatedAt = updatedAt,
				FaveIndex = 0,
				Trashed = 0,
				Overview = new Jwe(vault.VaultKey.Encrypt(documentItemOverview.ToString(Newtonsoft.Json.Formatting.None))).ToJweBytes(),
				Details = new Jwe(vault.VaultKey.Encrypt(documentDetails.ToString(Newtonsoft.Json.Formatting.None))).ToJweBytes(),
				LocalEditCount = 1
			};
			return itemRow;
		}
	}
}
