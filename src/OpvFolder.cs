/*
 * Loads an opvault directory: Read decrypts folder titles with the overview key to build a
 * folder-to-tag map, then parses attachment files and band files into Attachments and Items. Items
 * are decrypted in a chain, overview with the overview key, item key with the master key, details
 * with that item key, and an item is kept only if every step succeeds. Bad folders and items are
 * skipped silently, while a failed attachment writes its history to the console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword {
	/// <summary>
	///		A vault folder stored in the opvault format.
	/// </summary>
	internal sealed class OpvFolder {
		public readonly string FolderPath;
		public readonly OpvKey OverviewKey;
		public readonly OpvKey MasterKey;
		public readonly List<OpvItem> Items = new List<OpvItem>();
		public readonly List<LocalAttachment> Attachments = new List<LocalAttachment>();
		public readonly Dictionary<string, string> TagFromFolder = new Dictionary<string, string>();

		/// <summary>
		/// CreateFromBytes splits each raw key in half into an encryption half and a validation
		/// half; a null array gives a null key.
		/// </summary>
		public OpvFolder(string folderPath, byte[] overviewKey, byte[] masterKey) {
			FolderPath = folderPath;
			OverviewKey = OpvKey.CreateFromBytes(overviewKey);
			MasterKey = OpvKey.CreateFromBytes(masterKey);
		}

		/// <summary>
		/// Only Items is cleared here; a missing directory returns before folders, attachments or
		/// items are touched.
		/// </summary>
		public void Read() {
			Items.Clear();

			var directory = new DirectoryInfo(FolderPath);
			if (!directory.Exists) {
				return;
			}

			var folders = ReadFolders(FolderPath, OverviewKey);
			FolderVaultImport.ComputeTagsFromFolders(folders, TagFromFolder);
			ReadAttachments(directory);
			ReadItems(directory);
		}

		/// <summary>
		/// A missing file or unparseable JSON gives an empty dictionary. An entry is kept only if
		/// its "overview" decrypts and it has a uuid, and a repeated uuid overwrites the earlier
		/// one.
		/// </summary>
		public static Dictionary<string, Folder> ReadFolders(string vaultPath, OpvKey overviewKey) {
			var result = new Dictionary<string, Folder>();

			string foldersPath = Path.Combine(vaultPath, @"default\folders.js");
			if (File.Exists(foldersPath)) {
				var json = Json.TryParseFromJavaScript(File.ReadAllBytes(foldersPath));
				if (json != null) {
					foreach (var obj in from property in json.OfType<JProperty>()
										let oobj = property.Value as JObject
										where oobj != null
										select oobj) {
						var folderJson = overviewKey.GetJsonFromOpdata01(Json.GetString(obj, "overview", null).ToBytesFromBase64());
						if (folderJson != null) {
							var uuid = Json.GetString(obj, "uuid", null);
							if (uuid != null) {
								result[uuid] = new Folder {
									Uuid = uuid,
									ParentUuid = Json.GetString(obj, "parent", null),
									Title = Json.GetString(folderJson, "title", null),
								};
							}
						}
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Returns null after writing the reason and both uuids to the history whenever the file
		/// cannot be used.
		/// </summary>
		public static LocalAttachment TryReadOpvAttachment(OperationHistory operationHistory, string filePath) {
			string itemUuid = null, attachmentUuid = null;
			try {
				// A name such as "A_B" gives item uuid "A" and attachment uuid "B"; an underscore
				// first, last or absent is rejected.
				string fileName = Path.GetFileNameWithoutExtension(filePath); // expected UUID_UUID
				int i = fileName.IndexOf('_');
				if (i <= 0 || i + 1 >= fileName.Length) {
					operationHistory.AddLine("incorrect attachment file name structure :(");
					return null;
				}

				itemUuid = fileName.Remove(i);
				attachmentUuid = fileName.Substring(i + 1);

				using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
				using (var reader = new BinaryReader(stream)) {
					// The header is an 8-byte signature-and-version value, a 2-byte metadata
					// length, 2 skipped bytes and a 4-byte icon length, 16 bytes in all; only two
					// signature values pass.
					long signatureAndVersion = reader.ReadInt64();
					if (signatureAndVersion != 0x015441444C43504F && signatureAndVersion != 0x025441444C43504F) {
						return Error("bad attachment signature and version :(", operationHistory, itemUuid, attachmentUuid);
					}

					// Oversized metadata and icons are rejected before any of their bytes are
					// read.
					int metadataLength = reader.ReadUInt16();
					if (metadataLength > 16 * 1024) {
						return Error("attachment metadata is more than 16KB :(", operationHistory, itemUuid, attachmentUuid);
					}

					reader.ReadUInt16();

					int iconLength = reader.ReadInt32();
					if (iconLength < 0 || iconLength > 1 * 1024 * 1024) {
						return Error("attachment icon is more than 1MB :(", operationHistory, itemUuid, attachmentUuid);
					}

					var metadataJson = Json.TryParse(reader.ReadBytes(metadataLength));
					if (metadataJson == null) {
						return Error("attachment metadata is bad :(", operationHistory, itemUuid, attachmentUuid);
					}

					if (Json.GetBool(metadataJson, "trashed") == true) {
						return Error("attachment is trashed", operationHistory, itemUuid, attachmentUuid);
					}

					// Uuids in the metadata win over those taken from the file name, which stay as
					// the fallback.
					itemUuid = Json.GetString(metadataJson, "itemUUID") ?? itemUuid;
					attachmentUuid = Json.GetString(metadataJson, "uuid") ?? attachmentUuid;

					long unixTimeSecondsUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
					long createdAt = Json.GetLong(metadataJson, "createdAt") ?? unixTimeSecondsUtc;
					long updatedAt = Json.GetLong(metadataJson, "updatedAt") ?? unixTimeSecondsUtc;
					byte[] jsonBytes = Json.GetString(metadataJson, "overview").ToBytesFromBase64();

					byte[] icon = reader.ReadBytes(iconLength);

					// Content is whatever follows header, metadata and icon; a 1216-byte file with
					// 200 bytes of metadata and no icon yields 1000 bytes.
					byte[] content = reader.ReadBytes((int)stream.Length - 16 - metadataLength - iconLength);

					return new LocalAttachment(itemUuid, attachmentUuid, createdAt, updatedAt, jsonBytes, icon, content, null, null);
				}
			}
			catch (IOException x) {
				// Only IOException is caught, which covers a file too short for the header; other
				// exceptions reach the caller.
				return Error(x.ToString(), operationHistory, itemUuid, attachmentUuid);
			}

			// Logs whichever uuids are known so far, possibly null, and returns null so callers
			// can return its result directly.
			LocalAttachment Error(string reason, OperationHistory history, string iUuid, string aUuid) {
				history.AddLine(reason);
				history.AddLine($"item uuid: {iUuid}; attachment uuid: {aUuid}");
				return null;
			}
		}

		/// <summary>
		/// A failed attachment's history is flushed to the console, and the file is left out.
		/// </summary>
		void ReadAttachments(DirectoryInfo directory) {
			foreach (var finfo in directory.EnumerateFiles(@"default\*.attachment", SearchOption.TopDirectoryOnly)) {
				var history = new OperationHistory("reading attachment");
				var attachment = TryReadOpvAttachment(history, finfo.FullName);
				if (attachment != null) {
					Attachments.Add(attachment);
					continue;
				}

				history.Flush();
			}
		}

		void ReadItems(DirectoryInfo directory) {
			// The ? wildcard matches band files with a one-character suffix, such as band_0.js.
			foreach (var finfo in directory.EnumerateFiles(@"default\band_?.js", SearchOption.TopDirectoryOnly)) {
				var json = Json.TryParseFromJavaScript(File.ReadAllBytes(finfo.FullName));
				if (json != null) {
					foreach (var obj in from property in json.OfType<JProperty>()
										let oobj = property.Value as JObject
										where oobj != null
										select oobj) {
						var item = new OpvItem {
							ItemUuid = Json.GetString(obj, "uuid", null),
							CategoryUuid = Json.GetString(obj, "category", null),
							FolderUuid = Json.GetString(obj, "folder", null),
							FaveIndex = Import1Pif.CorrectFavoriteIndex(Json.GetLong(obj, "fave") ?? 0),
							IsTrashed = Json.GetBool(obj, "trashed") == true,
							CreatedAt = Json.GetLong(obj, "created") ?? 0,
							UpdatedAt = Json.GetLong(obj, "updated") ?? 0,
						};

						// Each stage needs the one before: the key unwrapped from "k" by the
						// master key is what decrypts "d", so an item without uuid, category or
						// any stage is dropped.
						if (item.ItemUuid != null && item.CategoryUuid != null) {
							byte[] bytes = Json.GetString(obj, "o").ToBytesFromBase64();
							item.OverviewJson = OverviewKey.GetJsonFromOpdata01(bytes);
							if (item.OverviewJson != null) {
								byte[] itemKeyBytes = Json.GetString(obj, "k").ToBytesFromBase64();
								item.ItemKey = MasterKey.GetItemKey(itemKeyBytes);
								if (item.ItemKey != null) {
									bytes = Json.GetString(obj, "d").ToBytesFromBase64();
									item.DetailsJson = item.ItemKey.GetJsonFromOpdata01(bytes);
									if (item.DetailsJson != null) {
										Items.Add(item);
									}
								}
							}
						}
					}
				}
			}
		}
	}
}
