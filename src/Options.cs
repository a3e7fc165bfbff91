/*
 * Builds a settings object from three JSON files: app.json beside the program assembly, then
 * admin.json and user.json under the local data folder. Admin values are merged over the app
 * values, and user values over that result. The constructor parses the merged tree into typed
 * properties. Each setter checks for a change and then calls Update. Update applies the change to
 * a shallow clone, writes the clone's user-level JSON to user.json, and passes the clone to the
 * callback given to Create. The base-plus-admin tree is kept so that values equal to it can be
 * left out of user.json.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using TalroNix.OnePassword.Browsers;
using TalroNix.OnePassword.Core.LocalDatabase;
using TalroNix.OnePassword.ObjectModel;
using TalroNix.OnePassword.UI.ViewModels;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
	/// <summary>
	/// Only properties with private setters can be changed through Update; get-only properties come
	/// solely from the merged JSON at construction.
	/// </summary>
	internal sealed class Options
	{
		// ReSharper disable StyleCop.SA1600

		public bool CanChangeLanguage { get; }
		public string Language { get; }
		public string DatabasePath { get; }
		public int BrowserMaxNativeMessagingConnections { get; }
		public TimeSpan? DelayBeforeFirstCheckForUpdates { get; }
		public bool IsAutoCheckingForUpdates { get; }
		public bool IsBetaVisible { get; }
		public TimeSpan? TimeBetweenCheckForUpdates { get; }
		public TimeSpan? TimeBetweenCheckForBetaUpdates { get; }
		public TimeSpan? WatchtowerDelayBeforeFirstUpdate { get; }
		public TimeSpan? WatchtowerTimeBetweenUpdates { get; }
		public string WatchtowerUrl { get; }

		public bool UseWindowsHello { get; }

		public bool BrowserUseWebSockets { get; private set; }

		public bool AutoSubmit { get; private set; }
		public bool Animate { get; private set; }
		public bool AutoSave { get; private set; }
		public bool CopyTotpAfterFill { get; private set; }
		public long? VaultIdForSaving { get; private set; }
		public string ActivateAppHotkey { get; private set; }
		public bool AutoUpdateLockedApp { get; private set; }
		public bool IsBetaEnabled { get; private set; }
		public int FontSizeDelta { get; private set; }
		public string TagLevelSeparator { get; private set; }
		public TalroNix.OnePassword.UI.ViewModels.SortBy SortBy { get; private set; }
		public bool UseRichIcons { get; private set; }
		public int ClearClipboardAfterSeconds { get; private set; }
		public bool UseEfs { get; private set; }
		public bool UseSgx { get; private set; }
		public bool LockWhenWindowsLocked { get; private set; }
		public int AutoLockSeconds { get; private set; }
		public bool ConcealPasswords { get; private set; }
		public bool WindowsShiftLToLock { get; private set; }
		public long LastAccountId { get; private set; }
		public long LastVaultId { get; private set; }

		// ReSharper restore StyleCop.SA1600

		public static Options Create(Action<Options> update)
		{
			// The callback is stored as OnUpdate and invoked after every save, so it must exist
			// before any setter runs.
			if (update == null)
			{
				throw new ArgumentNullException(nameof(update));
			}

			var baseJson = ReadBaseJson();
			var adminJson = ReadAdminJson();
			var userJson = ReadUserJson();

			// Merge changes baseJson in place, so from here on it holds app plus admin values.
			// Arrays are replaced whole and explicit nulls overwrite. For example, app
			// {"security":{"autoLockSeconds":600}} merged with admin
			// {"security":{"autoLockSeconds":300}} yields 300.
			baseJson.Merge(
				adminJson,
				new Newtonsoft.Json.Linq.JsonMergeSettings()
				{
					MergeArrayHandling = Newtonsoft.Json.Linq.MergeArrayHandling.Replace,
					MergeNullValueHandling = Newtonsoft.Json.Linq.MergeNullValueHandling.Merge,
				});
			// The user values go into a clone so that baseJson stays free of them. ToUserJson
			// relies on that to tell defaults from user choices.
			var mergedJson = baseJson.DeepClone() as JObject;
			mergedJson.Merge(
				userJson,
				new Newtonsoft.Json.Linq.JsonMergeSettings()
				{
					MergeArrayHandling = Newtonsoft.Json.Linq.MergeArrayHandling.Replace,
					MergeNullValueHandling = Newtonsoft.Json.Linq.MergeNullValueHandling.Merge,
				});

			var options = new Options(update, baseJson, mergedJson);
			// The save path starts from the user file's own generator section rather than the
			// merged one, so admin or app generator values are not copied into user.json. It is
			// null when user.json has no such object.
			options.PasswordGeneratorJsonToSave = userJson["passwordGenerator"] as JObject;
			return options;
		}

		public static JObject ReadBaseJson()
		{
			// Defaults are read from the folder that holds the assembly defining Program.
			var resourceDir = Path.GetDirectoryName(typeof(Program).Assembly.Location);
			return TryRead(resourceDir, AppJsonFileName);
		}

		public static JObject ReadAdminJson()
		{
			// The admin and user files share the same data folder; only the file names differ.
			var path = Environment.ExpandEnvironmentVariables(@"%localappdata%\1password\data");
			return TryRead(path, AdminJsonFileName);
		}

		public static JObject ReadUserJson()
		{
			var path = Environment.ExpandEnvironmentVariables(@"%localappdata%\1password\data");
			return TryRead(path, UserJsonFileName);
		}

		private const string AppJsonFileName = "app.json";
		private const string AdminJsonFileName = "admin.json";
		private const string UserJsonFileName = "user.json";

		private readonly Action<Options> OnUpdate;
		private readonly JObject BaseJson;
		/// <summary>
		/// Layout objects keyed by property name under "windows", each stored as its own deep copy.
		/// </summary>
		private readonly Dictionary<string, JObject> WindowLayouts = new Dictionary<string, JObject>();
		/// <summary>
		/// Merged generator section, used only to build PasswordGenerator.
		/// </summary>
		private JObject PasswordGeneratorJson;
		/// <summary>
		/// User-only generator section, written back under "passwordGenerator" when non-empty.
		/// </summary>
		private JObject PasswordGeneratorJsonToSave;

		/// <summary>
		/// Matching ignores case and accepts a null input. Null or unrecognised text gives Title.
		/// ToUserJson writes the enum name, such as "Modified", which reads back as Modified.
		/// </summary>
		private static SortBy ParseSortBy(string value)
		{
			switch (value?.ToLowerInvariant())
			{
				case "category":
					return SortBy.Category;
				case "created":
					return SortBy.Created;
				case "modified":
					return SortBy.Modified;
				case "vault":
					return SortBy.Vault;
				default:
					return SortBy.Title;
			}
		}

		/// <summary>
		/// A missing file, a security, IO or access error, or a null parse result all give an empty
		/// JObject, so callers can merge without null checks. Other exceptions propagate.
		/// </summary>
		private static JObject TryRead(string path, string fileName) // JObject never null
		{
			try {
				return Newtonsoft.Json.Linq.Json.TryParse(File.ReadAllBytes(Path.Combine(path, fileName))) ?? new JObject();
			} catch (FileNotFoundException) { } catch (SecurityException) { } catch (IOException) { } catch (UnauthorizedAccessException) { }
			return new JObject();
		}

		private static string GetDefaultActivateAppHotkey()
		{
			// If any installed language equals "de" or "es", the default is "#"; otherwise it is a
			// backslash.
			return The.AppHost.GetInstalledLanguages().Any(x => x == "de" || x == "es") ? "#" : @"\";
		}

		/// <summary>
		/// Each section is read only when its key holds a JSON object. If a section is absent, its
		/// properties keep C# defaults such as false, 0, null and SortBy.Title, not the ??
		/// fallbacks below. For example, with no "security" object AutoLockSeconds is 0, not 600.
		/// </summary>
		private Options(
			Action<Options> update, JObject baseJson, JObject json)
		{
			this.OnUpdate = update;

			// Base JSON is friendly for saving user settings, so keep it around.
			this.BaseJson = baseJson;

			if (json["database"] is JObject databaseSettings)
			{
				this.DatabasePath = Newtonsoft.Json.Linq.Json.GetString(databaseSettings, "path");
			}

			if (json["update"] is JObject updateSettings)
			{
				this.AutoUpdateLockedApp = Newtonsoft.Json.Linq.Json.GetBool(updateSettings, "autoUpdateLockedApp") ?? false;
				this.DelayBeforeFirstCheckForUpdates = Newtonsoft.Json.Linq.Json.GetTimeSpan(updateSettings, "delayBeforeFirstCheckForUpdates");
				this.IsAutoCheckingForUpdates = Newtonsoft.Json.Linq.Json.GetBool(updateSettings, "isAutoCheckingForUpdates") ?? false;
				this.IsBetaEnabled = Newtonsoft.Json.Linq.Json.GetBool(updateSettings, "isBetaEnabled") ?? false;
				this.IsBetaVisible = Newtonsoft.Json.Linq.Json.GetBool(updateSettings, "isBetaVisible") ?? false;
				this.TimeBetweenCheckForUpdates = Newtonsoft.Json.Linq.Json.GetTimeSpan(updateSettings, "timeBetweenCheckForUpdates");
				this.TimeBetweenCheckForBetaUpdates = Newtonsoft.Json.Linq.Json.GetTimeSpan(updateSettings, "timeBetweenCheckForBetaUpdates");
			}

			if (json["browser"] is JObject browserSettings)
			{
				// The ?? fallbacks apply only when this section exists but the key is missing or
				// the Json helper returns null for it.
				this.BrowserMaxNativeMessagingConnections = Newtonsoft.Json.Linq.Json.GetInt(browserSettings, "maxNativeMessagingConnections") ?? 0;
				this.BrowserUseWebSockets = Newtonsoft.Json.Linq.Json.GetBool(browserSettings, "useWebSockets") ?? false;
				this.AutoSubmit = Newtonsoft.Json.Linq.Json.GetBool(browserSettings, "autoSubmit") ?? true;
				this.Animate = Newtonsoft.Json.Linq.Json.GetBool(browserSettings, "animate") ?? true;
				this.AutoSave = Newtonsoft.Json.Linq.Json.GetBool(browserSettings, "autoSave") ?? true;
				this.CopyTotpAfterFill = Newtonsoft.Json.Linq.Json.GetBool(browserSettings, "copyTotpAfterFill") ?? false;
				this.VaultIdForSaving = Newtonsoft.Json.Linq.Json.GetLong(browserSettings, "vaultIdForSaving");
				// A hotkey is taken only when the value is a JSON string; a number or an object
				// falls back to the language-based default.
				this.ActivateAppHotkey = browserSettings["activateAppHotkey"] is JValue activateAppHotkey &&
					activateAppHotkey.Type == JTokenType.String
						? activateAppHotkey.ToString()
						: GetDefaultActivateAppHotkey();
			}
			else
			{
				// Unlike the other settings, ActivateAppHotkey is never left null by a missing
				// section.
				this.ActivateAppHotkey = GetDefaultActivateAppHotkey();
			}

			if (json["display"] is JObject displaySettings)
			{
				// Within a present display section, a missing fontSizeDelta becomes 3.
				this.FontSizeDelta = Newtonsoft.Json.Linq.Json.GetInt(displaySettings, "fontSizeDelta") ?? 3;
				this.TagLevelSeparator = Newtonsoft.Json.Linq.Json.GetString(displaySettings, "tagLevelSeparator");
				this.SortBy = ParseSortBy(Newtonsoft.Json.Linq.Json.GetString(displaySettings, "sortBy"));
				this.UseRichIcons = Newtonsoft.Json.Linq.Json.GetBool(displaySettings, "useRichIcons") ?? true;
				this.CanChangeLanguage = Newtonsoft.Json.Linq.Json.GetBool(displaySettings, "canChangeLanguage") ?? false;
				this.Language = Newtonsoft.Json.Linq.Json.GetString(displaySettings, "language");
				this.LastAccountId = Newtonsoft.Json.Linq.Json.GetLong(displaySettings, "account") ?? 0;
				this.LastVaultId = Newtonsoft.Json.Linq.Json.GetLong(displaySettings, "vault") ?? 0;
			}

			if (json["watchtower"] is JObject watchtowerSettings)
			{
				this.WatchtowerUrl = Newtonsoft.Json.Linq.Json.GetString(watchtowerSettings, "url");
				this.WatchtowerDelayBeforeFirstUpdate = Newtonsoft.Json.Linq.Json.GetTimeSpan(watchtowerSettings, "delayBeforeFirstUpdate");
				this.WatchtowerTimeBetweenUpdates = Newtonsoft.Json.Linq.Json.GetTimeSpan(watchtowerSettings, "timeBetweenUpdates");
			}

			if (json["windows"] is JObject windowLayouts)
			{
				foreach (var item in windowLayouts.Properties())
				{
					if (item.Value is JObject token)
					{
						// Entries whose value is not an object are skipped. The deep copy detaches
						// each layout from the merged tree.
						this.WindowLayouts[item.Name] = (JObject)token.DeepClone();
					}
				}
			}

			if (json["passwordGenerator"] is JObject passwordGenerator)
			{
				// Only read for GetPasswordGenerator; saving uses PasswordGeneratorJsonToSave,
				// which starts as the user file's own section.
				this.PasswordGeneratorJson = passwordGenerator;
			}

			if (json["security"] is JObject securitySettings)
			{
				// A missing clearClipboardAfterSeconds becomes 0, and a missing autoLockSeconds
				// becomes 600.
				this.ClearClipboardAfterSeconds = Newtonsoft.Json.Linq.Json.GetInt(securitySettings, "clearClipboardAfterSeconds") ?? 0;
				this.UseEfs = Newtonsoft.Json.Linq.Json.GetBool(securitySettings, "useEfs") ?? false;
				this.UseSgx = Newtonsoft.Json.Linq.Json.GetBool(securitySettings, "useSgx") ?? false;
				this.LockWhenWindowsLocked = Newtonsoft.Json.Linq.Json.GetBool(securitySettings, "lockWhenWindowsLocked") ?? true;
				this.AutoLockSeconds = Newtonsoft.Json.Linq.Json.GetInt(securitySettings, "autoLockSeconds") ?? 600;
				this.ConcealPasswords = Newtonsoft.Json.Linq.Json.GetBool(securitySettings, "concealPasswords") ?? true;
				this.WindowsShiftLToLock = Newtonsoft.Json.Linq.Json.GetBool(securitySettings, "windowsShiftLToLock") ?? true;
				this.UseWindowsHello = Newtonsoft.Json.Linq.Json.GetBool(securitySettings, "useWindowsHello") ?? true;
			}
		}

		/// <summary>
		/// MemberwiseClone copies fields shallowly. Scalar changes made by the lambda land only on
		/// the copy, so this instance keeps its old values and the callback receives the new
		/// snapshot. File.WriteAllText needs the data folder to exist and replaces the whole file.
		/// If the write throws, OnUpdate is not called.
		/// </summary>
		private void Update(Action<Options> update)
		{
			string userPath = Environment.ExpandEnvironmentVariables(@"%localappdata%\1password\data");

			var copy = (Options)this.MemberwiseClone();
			update(copy);
			File.WriteAllText(
				Path.Combine(userPath, Options.UserJsonFileName),
				copy.ToUserJson().ToString());
			copy.OnUpdate(copy);
		}

		/// <summary>
		/// Writes every settable value first, then strips those matching the app-plus-admin JSON.
		/// Windows and generator sections are added only after that stripping, so they are saved
		/// whole even when they match the base.
		/// </summary>
		private JObject ToUserJson()
		{
			var json = new JObject
			{
				["display"] = new JObject()
				{
					["fontSizeDelta"] = this.FontSizeDelta,
					["tagLevelSeparator"] = this.TagLevelSeparator,
					["sortBy"] = this.SortBy.ToString(),
					["useRichIcons"] = this.UseRichIcons,
					["language"] = this.Language,
				},
				["update"] = new JObject()
				{
					["autoUpdateLockedApp"] = this.AutoUpdateLockedApp,
					["isBetaEnabled"] = this.IsBetaEnabled,
				},
				["browser"] = new JObject()
				{
					["useWebSockets"] = this.BrowserUseWebSockets,
					["autoSubmit"] = this.AutoSubmit,
					["animate"] = this.Animate,
					["autoSave"] = this.AutoSave,
					["copyTotpAfterFill"] = this.CopyTotpAfterFill,
				},
				["security"] = new JObject()
				{
					["clearClipboardAfterSeconds"] = this.ClearClipboardAfterSeconds,
					["useEfs"] = this.UseEfs,
					["useSgx"] = this.UseSgx,
					["lockWhenWindowsLocked"] = this.LockWhenWindowsLocked,
					["autoLockSeconds"] = this.AutoLockSeconds,
					["concealPasswords"] = this.ConcealPasswords,
					["windowsShiftLToLock"] = this.WindowsShiftLToLock,
				},
			};

			// An account or vault id of 0 means none and is left out, so it reads back as 0.
			if (this.LastAccountId != 0)
			{
				json["display"]["account"] = this.LastAccountId;
			}

			if (this.LastVaultId != 0)
			{
				json["display"]["vault"] = this.LastVaultId;
			}

			// VaultIdForSaving is written only when it has a value; null is expressed by omission.
			if (this.VaultIdForSaving.HasValue)
			{
				json["browser"]["vaultIdForSaving"] = this.VaultIdForSaving.Value;
			}

			// The reference default comes from the app-plus-admin browser section if it is a
			// string, else from the installed languages. For example, with no base hotkey and only
			// "de" installed, the default is "#", so a user value of "#" is not written.
			var defaultActivateAppHotkey =
				this.BaseJson["browser"] is JObject browserSettings &&
					browserSettings["activateAppHotkey"] is JValue activateAppHotkey &&
					activateAppHotkey.Type == JTokenType.String
						? activateAppHotkey.ToString()
						: GetDefaultActivateAppHotkey();
			if (this.ActivateAppHotkey != defaultActivateAppHotkey)
			{
				json["browser"]["activateAppHotkey"] = this.ActivateAppHotkey;
			}

			// This must run before MaybeSave. Otherwise window layouts and generator settings
			// equal to the base would also be pruned.
			RemoveDefaults(json, this.BaseJson);

			MaybeSave("windows", this.ToWindowLayoutsJson(), ref json);
			MaybeSave("passwordGenerator", this.ToPasswordGeneratorJson(), ref json);

			return json;

			// Empty sections are left out of user.json entirely.
			void MaybeSave(string key, JObject section, ref JObject x)
			{
				if (section.Count > 0)
				{
					x[key] = section;
				}
			}
		}

		private JObject ToWindowLayoutsJson()
		{
			var root = new JObject();
			foreach (var item in this.WindowLayouts)
			{
				// The stored JObject instances are attached directly, without copying.
				root[item.Key] = item.Value;
			}

			return root;
		}

		private JObject ToPasswordGeneratorJson()
		{
			// If there is no user-level generator section, an empty object results, and MaybeSave
			// then omits it.
			var obj = this.PasswordGeneratorJsonToSave ?? new JObject();
			return obj;
		}

		public void SetFontSizeDelta(int value)
		{
			if (this.FontSizeDelta != value)
			{
				this.Update(copy => copy.FontSizeDelta = value);
			}
		}

		public void SetSortBy(SortBy value)
		{
			if (this.SortBy != value)
			{
				this.Update(copy => copy.SortBy = value);
			}
		}

		public void SetUseRichIcons(bool value)
		{
			if (this.UseRichIcons != value)
			{
				this.Update(copy => copy.UseRichIcons = value);
			}
		}

		public void SetConcealPasswords(bool value)
		{
			if (this.ConcealPasswords != value)
			{
				this.Update(copy => copy.ConcealPasswords = value);
			}
		}

		public void SetWindowsShiftLToLock(bool value)
		{
			if (this.WindowsShiftLToLock != value)
			{
				this.Update(copy => copy.WindowsShiftLToLock = value);
			}
		}

		public void SetWindowLayout(string key, JObject value)
		{
			// JObject has no == overload, so this compares references. The same instance skips the
			// save; an equal but distinct object still triggers a write.
			if (this.GetWindowLayout(key) != value)
			{
				this.Update(copy => copy.WindowLayouts[key] = value);
			}
		}

		public void SetPasswordGenerator(JObject value)
		{
			// There is no change check here, so every call writes user.json. Both fields get the
			// same object so the generator built later matches what was saved.
			this.Update(copy =>
			{
				copy.PasswordGeneratorJson = value;
				copy.PasswordGeneratorJsonToSave = value;
			});
		}

		public PasswordGenerator GetPasswordGenerator()
		{
			// The section may be null when no file defined "passwordGenerator".
			return new PasswordGenerator(this.PasswordGeneratorJson);
		}

		public JObject GetWindowLayout(string key)
		{
			// An unknown key yields null.
			this.WindowLayouts.TryGetValue(key, out var json);
			return json;
		}

		public void SetClearClipboardAfterSeconds(int value)
		{
			if (this.ClearClipboardAfterSeconds != value)
			{
				this.Update(copy => copy.ClearClipboardAfterSeconds = value);
			}
		}

		public void SetUseEfs(bool value)
		{
			if (this.UseEfs != value)
			{
				this.Update(copy => copy.UseEfs = value);
			}
		}

		public void SetLockWhenWindowsLocked(bool value)
		{
			if (this.LockWhenWindowsLocked != value)
			{
				this.Update(copy => copy.LockWhenWindowsLocked = value);
			}
		}

		public void SetUseSgx(bool value)
		{
			if (this.UseSgx != value)
			{
				this.Update(copy => copy.UseSgx = value);
			}
		}

		public void SetAutoLockSeconds(int value)
		{
			if (this.AutoLockSeconds != value)
			{
				this.Update(copy => copy.AutoLockSeconds = value);
			}
		}

		public void SetIsBetaEnabled(bool value)
		{
			if (this.IsBetaEnabled != value)
			{
				this.Update(copy => copy.IsBetaEnabled = value);
			}
		}

		public void SetAutoUpdateLockedApp(bool value)
		{
			if (this.AutoUpdateLockedApp != value)
			{
				this.Update(copy => copy.AutoUpdateLockedApp = value);
			}
		}

		public void SetUseWebSockets(bool value)
		{
			if (this.BrowserUseWebSockets != value)
			{
				this.Update(copy => copy.BrowserUseWebSockets = value);
			}
		}

		public void SetAutoSubmit(bool value)
		{
			if (this.AutoSubmit != value)
			{
				this.Update(copy => copy.AutoSubmit = value);
			}
		}

		public void SetAnimate(bool value)
		{
			if (this.Animate != value)
			{
				this.Update(copy => copy.Animate = value);
			}
		}

		public void SetAutoSave(bool value)
		{
			if (this.AutoSave != value)
			{
				this.Update(copy => copy.AutoSave = value);
			}
		}

		public void SetCopyTotpAfterFill(bool value)
		{
			if (this.CopyTotpAfterFill != value)
			{
				this.Update(copy => copy.CopyTotpAfterFill = value);
			}
		}

		public void SetVaultIdForSaving(long? value)
		{
			if (this.VaultIdForSaving != value)
			{
				this.Update(copy => copy.VaultIdForSaving = value);
			}
		}

		public void SetActivateAppHotkey(string value)
		{
			if (this.ActivateAppHotkey != value)
			{
				this.Update(copy => copy.ActivateAppHotkey = value);
			}
		}

		public void SetTagLevelSeparator(string value)
		{
			if (this.TagLevelSeparator != value)
			{
				this.Update(copy => copy.TagLevelSeparator = value);
			}
		}

		public void SetLastScope(long lastAccountId, long lastVaultId)
		{
			// Both ids are saved in one write when either differs. Zero values are later omitted
			// from the file.
			if (this.LastAccountId != lastAccountId || this.LastVaultId != lastVaultId)
			{
				this.Update(copy =>
				{
					copy.LastAccountId = lastAccountId;
					copy.LastVaultId = lastVaultId;
				});
			}
		}

		/// <summary>
		/// Moves legacy config rows into these settings inside a single Update. A row is removed
		/// from db when its name is recognised or starts with ":". Other rows are kept. Removal
		/// happens while the lambda runs, before user.json is written.
		/// </summary>
		public void UpgradeFromConfigTable(LocalContext db, IEnumerable<ConfigRow> configRows)
		{
			this.Update(copy =>
				{
					foreach (var row in configRows)
					{
						switch (row.Name)
						{
							case "AutoSaveIgnoreList":
								// This value goes to UserSecrets rather than to a property of the
								// copy.
								The.UserSecrets.SetAutoSaveIgnoreList(row.Value);
								break;

							case "ConcealPasswords":
								// Text that does not parse as a bool counts as false; for example
								// "yes" gives false and "True" gives true.
								copy.ConcealPasswords = bool.TryParse(row.Value, out var v) && v;
								break;

							case ":clipboard:clearAfterSeconds":
								// Text that does not parse as an int gives 0, which turns
								// clipboard clearing into 0 seconds.
								copy.ClearClipboardAfterSeconds = int.TryParse(row.Value, out var d) ? d : 0;
								break;

							case "UseEfs":
								copy.UseEfs = bool.TryParse(row.Value, out var v2) && v2;
								break;

							case "LockOnSessionSwitch":
								copy.LockWhenWindowsLocked = bool.TryParse(row.Value, out var v3) && v3;
								break;

							case "UseSgx":
								copy.UseSgx = bool.TryParse(row.Value, out var v4) && v4;
								break;

							case "AutoLockSeconds":
								// An unparseable value gives 0 seconds, not the 600 used for a
								// missing JSON key.
								copy.AutoLockSeconds = int.TryParse(row.Value, out var d2) ? d2 : 0;
								break;

							case ":browser:useWebSockets":
								copy.BrowserUseWebSockets = bool.TryParse(row.Value, out var v5) && v5;
								break;

							case "AutoSubmit":
								copy.AutoSubmit = bool.TryParse(row.Value, out var v6) && v6;
								break;

							case "Animate":
								copy.Animate = bool.TryParse(row.Value, out var v7) && v7;
								break;

							case "AutoSave":
								copy.AutoSave = bool.TryParse(row.Value, out var v8) && v8;
								break;

							case "CopyTotpAfterFill":
								copy.CopyTotpAfterFill = bool.TryParse(row.Value, out var v9) && v9;
								break;

							case "ActivateAppHotkey":
								copy.ActivateAppHotkey = row.Value;
								break;

							case ":update:isBetaEnabled":
								copy.IsBetaEnabled = bool.TryParse(row.Value, out var vb) && vb;
								break;

							case ":update:autoUpdateOnAppLock":
								copy.AutoUpdateLockedApp = bool.TryParse(row.Value, out var vc) && vc;
								break;

							default:
								// Inside the switch, break leaves only the switch and falls
								// through to db.Remove, while continue skips removal. So
								// ":foo:bar" is deleted, while "Foo" or a null name is kept.
								if (row.Name?.StartsWith(":") ?? false)
								{
									break;
								}
								else
								{
									continue;
								}
						}

						db.Remove(row);
					}
				});
		}

		/// <summary>
		/// Walks the user tree recursively against the base tree. Nested objects present in both
		/// are pruned and dropped once emptied. Scalars are removed when their token type and value
		/// both match. Empty arrays are removed whatever the base holds. For example,
		/// security.autoLockSeconds 600 against a base 600 is removed, and an emptied "security"
		/// object goes too. An integer 3 against a float 3.0 stays, because the types differ.
		/// </summary>
		private static void RemoveDefaults(JObject userJson, JObject baseJson)
		{
			// ToList takes a snapshot, because properties are removed during the loop.
			foreach (var userProperty in userJson.Properties().ToList())
			{
				if (userProperty.Value is JObject userObject &&
				    baseJson[userProperty.Name] is JObject baseObject)
				{
					RemoveDefaults(userObject, baseObject);
					if (userObject.Count == 0)
					{
						userProperty.Remove();
					}
				}
				else if (userProperty.Value is JValue userValue &&
				         baseJson[userProperty.Name] is JValue baseValue &&
				         userValue.Type == baseValue.Type &&
				         Equals(userValue.Value, baseValue.Value))
				{
					userProperty.Remove();
				}
				else if (userProperty.Value is JArray userArray &&
				         userArray.Count == 0)
				{
					userProperty.Remove();
				}
			}
		}
	}
}
