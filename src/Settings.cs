namespace TalroNix.OnePassword
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using Newtonsoft.Json.Linq;

  /// <summary>
  /// Immutable view of the app settings.
  /// </summary>
  internal sealed class Settings {
    /// <summary>
    /// Fallback hotkey used when neither the merged JSON nor the base JSON holds a string
    /// "activateAppHotkey". It is chosen once per instance in the constructor and is copied by
    /// Update.
    /// </summary>
    private readonly string DefaultActivateAppHotkey;
    /// <summary>
    /// File name of configuration file for user settigns.
    /// </summary>
    public const string UserJsonFileName = "user.json";
    private const string AppJsonFileName = "app.json";
    private const string AdminJsonFileName = "admin.json";
    private readonly Action<Settings> OnUpdate;
    /// <summary>
    /// Bundled app.json merged with admin.json, without user.json. ToUserJson compares against
    /// this, so user.json keeps only what differs from the bundled and administrator values.
    /// </summary>
    private readonly JObject BaseJson;
    /// <summary>
    /// Maps a window layout key to its layout object. Update copies the instance with
    /// MemberwiseClone, so a copy refers to this same dictionary instance.
    /// </summary>
    private readonly Dictionary<string, JObject> WindowLayouts = new Dictionary<string, JObject>();

    /// <summary>
    /// `true` if the UI user supports switching UI languages.
    /// </summary>
    /// <remarks>
    /// Language switching should only be made available for enterprise admin demos.
    /// Other users should set their locales based on the operating system.
    /// </remarks>
    public bool CanChangeLanguage { get; }

    /// <summary>
    /// Preferred UI language.
    /// </summary>
    /// <remarks>
    /// If `CanChangeLanguage` is `false`, then this value is ignored.
    /// If `null`, the preferred language is determined by the operating system.
    /// </remarks>
    public string Language { get; }

    /// <summary>
    /// Gets the preferred file path of the 1Password database file.
    /// </summary>
    /// <value>
    /// Path in environment variable format. May be `null`, if not specified in admin JSON.
    /// </value>
    public string DatabasePath { get; }

    /// <summary>
    /// Maximum number of native messaging connections permitted per caller.
    /// </summary>
    /// <value>
    /// Maximum permitted connections. If &lt;= 0, then there is no limit.
    /// </value>
    public int BrowserMaxNativeMessagingConnections { get; }

    /// <summary>
    /// Whether to submit a web form after filling it.
    /// </summary>
    public bool AutoSubmit { get; private set; }

    /// <summary>
    /// Whether to animate user interface transitions.
    /// </summary>
    public bool Animate { get; private set; }

    public bool AutoSave { get; private set; }

    /// <summary>
    /// Whether to copy a TOTP code to the clipboard after filling a login.
    /// </summary>
    public bool CopyTotpAfterFill { get; private set; }

    /// <summary>
    /// ID of the preferred vault for saving new login entries.
    /// </summary>
    public long? VaultIdForSaving { get; private set; }

    /// <summary>
    /// Keyboard shortcut that activates the 1Password app.
    /// </summary>
    public string ActivateAppHotkey { get; private set; }

    /// <summary>
    /// Whether to update the app after the user locks it.
    /// </summary>
    public bool AutoUpdateLockedApp { get; private set; }

    /// <summary>
    /// Time to wait before the first check for updates when the app starts.
    /// </summary>
    /// <remarks>
    /// If `null`, a default value is used by the updater.
    /// </remarks>
    public TimeSpan? DelayBeforeFirstCheckForUpdates { get; }

    /// <summary>
    /// Whether to periodically check for program updates in the background.
    /// </summary>
    public bool IsAutoCheckingForUpdates { get; }

    /// <summary>
    /// Whether to show beta versions of the 1Password app.
    /// </summary>
    public bool IsBetaEnabled { get; private set; }

    /// <summary>
    /// Whether to show the user interface that controls `IsBetaEnabled`.
    /// </summary>
    public bool IsBetaVisible { get; }

    /// <summary>
    /// Time to wait before succesive checks for updates.
    /// </summary>
    /// <remarks>
    /// If `null`, then a default value is used.
    /// </remarks>
    public TimeSpan? TimeBetweenCheckForUpdates { get; }

    /// <summary>
    /// Time to wait before succesive checks for beta updates.
    /// </summary>
    /// <remarks>
    /// If `null`, then a default value is used.
    /// </remarks>
    public TimeSpan? TimeBetweenCheckForBetaUpdates { get; }

    /// <summary>
    /// Delta applied to the point size of text in the user interface.
    /// </summary>
    /// <seealso cref="SetFontSizeDelta"/>
    public int FontSizeDelta { get; private set; }

    /// <seealso cref="SetTagLevelSeparator"/>
    public string TagLevelSeparator { get; private set; }

    /// <summary>
    /// Determines the order that items are displayed in the user interface.
    /// </summary>
    /// <seealso cref="SetSortBy"/>
    public SortBy SortBy { get; private set; }

    /// <summary>
    /// Determines which tab is selected in the sidebar.
    /// </summary>
    /// <seealso cref="SetSidebarTab"/>
    public SidebarTabs SidebarTab { get; private set; }

    /// <summary>
    /// Whether to display rich vault and item icons in the user interface.
    /// </summary>
    /// <seealso cref="SetUseRichIcons"/>
    public bool UseRichIcons { get; private set; }

    /// <summary>
    /// Whether to display a document preview in the detail view.
    /// </summary>
    /// <seealso cref="SetShowDocumentPreview"/>
    public bool ShowDocumentPreview { get; private set; }

    /// <summary>
    /// Whether to include vault badges in the "All Vaults" item list.
    /// </summary>
    public bool ShowVaultIconsInAllVaults { get; private set; }

    /// <summary>
    /// Whether to display the pseudo `No Tags` tag in the sidebar.
    /// </summary>
    public bool ShowNoTags { get; private set; }

    /// <summary>
    /// Number of seconds after a secret is copied to the clipboard to attempt to clear the clipboard.
    /// </summary>
    /// <remarks>
    /// If `0` (or any other negative number) the clipboard will not be cleared.
    /// </remarks>
    public int ClearClipboardAfterSeconds { get; private set; }

    /// <summary>
    /// Whether to use the Encrypting File System to encrypt the user database.
    /// </summary>
    /// <remarks>
    /// EFS requires an NTFS file system and Business or higher editions of Windows.
    /// Native support for this feature is dependent on the minimum version of Windows.
    /// </remarks>
    public bool UseEfs { get; private set; }

    /// <summary>
    /// Whether to require a hardware authentication gesture (e.g., Windows Hello) to unlock the app, rather than a key stored in your system keychain (e.g., Windows Credential Vault).
    /// </summary>
    public bool UseSgx { get; private set; }

    /// <summary>
    /// Whether to lock the app when the 1Password Windows service indicates the user has locked the session.
    /// </summary>
    public bool LockWhenWindowsLocked { get; private set; }

    /// <summary>
    /// Time, in seconds, to automatically lock the app after inactivity.
    /// </summary>
    public int AutoLockSeconds { get; private set; }

    /// <summary>
    /// Whether to conceal passwords in the user interface.
    /// </summary>
    public bool ConcealPasswords { get; private set; }

    /// <summary>
    /// Whether to lock the app when the user presses Windows and L.
    /// </summary>
    public bool WindowsShiftLToLock { get; private set; }

    /// <summary>
    /// Time to wait before the first scan of an account database by Watchtower calculator.
    /// </summary>
    /// <remarks>
    /// If `null`, a default value is used by the updater.
    /// </remarks>
    public TimeSpan? WatchtowerDelayBeforeFirstUpdate { get; }

    /// <summary>
    /// Time to wait between succesive scans of an account database by Watchtower calculator.
    /// </summary>
    /// <remarks>
    /// If `null`, then a default value is used.
    /// </remarks>
    public TimeSpan? WatchtowerTimeBetweenUpdates { get; }

    /// <summary>
    /// ID of the last account displayed by the user interface.
    /// </summary>
    public long LastAccountId { get; private set; }

    /// <summary>
    /// ID of the last vault selected by the user interface.
    /// </summary>
    public long LastVaultId { get; private set; }

    /// <summary>
    /// Section of the last category selected in the user interface.
    /// </summary>
    /// <remarks>
    /// If `null`, then "All Categories" was selected.
    /// </remarks>
    public string CategoryFilter { get; private set; }

    /// <summary>
    /// Last selected password generator mode.
    /// </summary>
    public string PasswordGeneratorMode { get; private set; }

    /// <summary>
    /// Last selected character password generator length.
    /// </summary>
    public int PasswordGeneratorCharLength { get; private set; }

    /// <summary>
    /// Aggregate that controls digits in the last character password generator options.
    /// </summary>
    public bool PasswordGeneratorCharUseDigits { get; private set; }

    /// <summary>
    /// Aggregate that controls symbols in the last character password generator options.
    /// </summary>
    public bool PasswordGeneratorCharUseSymbols { get; private set; }

    /// <summary>
    /// Display settings controlling inclusion of ambiguous characters in a character password.
    /// </summary>
    public bool PasswordGeneratorCharUseAmbiguous { get; private set; }

    /// <summary>
    /// Last selected word password generator length.
    /// </summary>
    public int PasswordGeneratorWordLength { get; private set; }

    /// <summary>
    /// Last selected word password generator separator.
    /// </summary>
    public string PasswordGeneratorWordSeparator { get; private set; }

    /// <summary>
    /// Minimum character password length for the status bar and character generator slider.
    /// </summary>
    public int PasswordGeneratorCharMin { get; private set; }

    /// <summary>
    /// Maximum character password length for the status bar and character generator slider.
    /// </summary>
    public int PasswordGeneratorCharMax { get; private set; }

    /// <summary>
    /// Set of characters that are permitted in a character generated password, before inclusion of digits, symbols, or ambiguous characters.
    /// </summary>
    public string PasswordGeneratorCharChars { get; private set; }

    /// <summary>
    /// Set of allowed digits in a character generated password when `PasswordGeneratorCharUseDigits` is `true`, before exclusion of ambiguous characters.
    /// </summary>
    public string PasswordGeneratorCharDigits { get; private set; }

    /// <summary>
    /// Set of allowed symbols in a character generated password when `PasswordGeneratorCharUseSymbols` is `true`, before exclusion of ambiguous characters.
    /// </summary>
    public string PasswordGeneratorCharSymbols { get; private set; }

    /// <summary>
    /// Set of ambiguous characters that are excluded from a character generated password when `PasswordGeneratorCharUseAmbiguous` is `false`.
    /// </summary>
    public string PasswordGeneratorCharAmbiguous { get; private set; }

    /// <summary>
    /// Minimum word password length for the status bar and word generator slider.
    /// </summary>
    public int PasswordGeneratorWordMin { get; private set; }

    /// <summary>
    /// Maximum word password length for the status bar and word generator slider.
    /// </summary>
    public int PasswordGeneratorWordMax { get; private set; }

    /// <summary>
    /// List of separators supported by the word password generator.
    /// </summary>
    public string[] PasswordGeneratorWordSeparators { get; private set; }

    /// <summary>
    /// Tag to apply to passwords created by the password generator.
    /// </summary>
    /// <remarks>The property value is either one tag or a space-separated list of multiple tag names: <c>Food Shopping</c> or <c>Sport:Fitness</c>. If <c>null</c>, the app will use the user's preferred tag from their account settings.</remarks>
    public string PasswordGeneratorTag { get; private set; }

    /// <summary>
    /// Returns settings describing the last layout of an app window.
    /// </summary>
    /// <param name="key">Unique key of the persisted window layout.</param>
    public JObject GetWindowLayout(string key)
    {
      // A missing key returns null. A null key throws ArgumentNullException from
      // Dictionary.TryGetValue.
      WindowLayouts.TryGetValue(key, out JObject value);
      return value;
    }

    /// <seealso cref="FontSizeDelta"/>
    public void SetFontSizeDelta(int value) { if (FontSizeDelta != value) Update(copy => copy.FontSizeDelta = value); }

    /// <seealso cref="SortBy"/>
    public void SetSortBy(SortBy value) { if (SortBy != value) Update(copy => copy.SortBy = value); }

    /// <seealso cref="SidebarTab"/>
    public void SetSidebarTab(SidebarTabs value) { if (SidebarTab != value) Update(copy => copy.SidebarTab = value); }

    /// <seealso cref="UseRichIcons"/>
    public void SetUseRichIcons(bool value) { if (UseRichIcons != value) Update(copy => copy.UseRichIcons = value); }

    /// <seealso cref="ShowDocumentPreview"/>
    public void SetShowDocumentPreview(bool value) { if (ShowDocumentPreview != value) Update(copy => copy.ShowDocumentPreview = value); }

    /// <seealso cref="ConcealPasswords"/>
    public void SetConcealPasswords(bool value) { if (ConcealPasswords != value) Update(copy => copy.ConcealPasswords = value); }

    /// <seealso cref="WindowsShiftLToLock"/>
    public void SetWindowsShiftLToLock(bool value) { if (WindowsShiftLToLock != value) Update(copy => copy.WindowsShiftLToLock = value); }

    /// <summary>
    /// Updates the window layout for a key.
    /// </summary>
    public void SetWindowLayout(string key, JObject value) { if (GetWindowLayout(key) != value) Update(copy => copy.WindowLayouts[key] = value); }

    /// <seealso cref="PasswordGeneratorMode"/>
    /// <seealso cref="PasswordGeneratorCharLength"/>
    /// <seealso cref="PasswordGeneratorCharUseDigits"/>
    /// <seealso cref="PasswordGeneratorCharUseSymbols"/>
    /// <seealso cref="PasswordGeneratorCharUseAmbiguous"/>
    public void SetCharPasswordGeneratorSettings(int length, bool useDigits, bool useSymbols, bool useAmbiguous) {
      // If the mode is not already "char", the call still updates even when every char option
      // matches. Switching modes is itself a change to persist.
      if (PasswordGeneratorMode != "char"
       || PasswordGeneratorCharLength != length
       || PasswordGeneratorCharUseDigits != useDigits
       || PasswordGeneratorCharUseSymbols != useSymbols
       || PasswordGeneratorCharUseAmbiguous != useAmbiguous)
      {
        // All five values are set on one copy, so OnUpdate sees them together rather than as
        // separate partial updates.
        Update((copy) => {
          copy.PasswordGeneratorMode = "char";
          copy.PasswordGeneratorCharLength = length;
          copy.PasswordGeneratorCharUseDigits = useDigits;
          copy.PasswordGeneratorCharUseSymbols = useSymbols;
          copy.PasswordGeneratorCharUseAmbiguous = useAmbiguous;
        });
      }
    }

    /// <seealso cref="PasswordGeneratorMode"/>
    /// <seealso cref="PasswordGeneratorWordLength"/>
    /// <seealso cref="PasswordGeneratorWordSeparator"/>
    public void SetWordPasswordGeneratorSettings(int length, string separator) {
      // As with the char settings, a mode switch to "word" counts as a change even when the length
      // and separator already match.
      if (PasswordGeneratorMode != "word" || PasswordGeneratorWordLength != length || PasswordGeneratorWordSeparator != separator) {
        Update(copy => {
          copy.PasswordGeneratorMode = "word";
          copy.PasswordGeneratorWordLength = length;
          copy.PasswordGeneratorWordSeparator = separator;
        });
      }
    }

    /// <seealso cref="ClearClipboardAfterSeconds"/>
    public void SetClearClipboardAfterSeconds(int value) { if (ClearClipboardAfterSeconds != value) Update(copy => copy.ClearClipboardAfterSeconds = value); }

    /// <seealso cref="UseEfs"/>
    public void SetUseEfs(bool value) { if (UseEfs != value) Update(copy => copy.UseEfs = value); }

    /// <seealso cref="LockWhenWindowsLocked"/>
    public void SetLockWhenWindowsLocked(bool value) { if (LockWhenWindowsLocked != value) Update(copy => copy.LockWhenWindowsLocked = value); }

    /// <seealso cref="UseSgx"/>
    public void SetUseSgx(bool value) { if (UseSgx != value) Update(copy => copy.UseSgx = value); }

    /// <seealso cref="AutoLockSeconds"/>
    public void SetAutoLockSeconds(int value) { if (AutoLockSeconds != value) Update(copy => copy.AutoLockSeconds = value); }

    /// <seealso cref="IsBetaEnabled"/>
    public void SetIsBetaEnabled(bool value) { if (IsBetaEnabled != value) Update(copy => copy.IsBetaEnabled = value); }

    /// <seealso cref="AutoUpdateLockedApp"/>
    public void SetAutoUpdateLockedApp(bool value) { if (AutoUpdateLockedApp != value) Update(copy => copy.AutoUpdateLockedApp = value); }

    /// <seealso cref="AutoSubmit"/>
    public void SetAutoSubmit(bool value) { if (AutoSubmit != value) Update(copy => copy.AutoSubmit = value); }

    /// <seealso cref="Animate"/>
    public void SetAnimate(bool value) { if (Animate != value) Update(copy => copy.Animate = value); }

    /// <seealso cref="AutoSave"/>
    public void SetAutoSave(bool value) { if (AutoSave != value) Update(copy => copy.AutoSave = value); }

    /// <seealso cref="CopyTotpAfterFill"/>
    public void SetCopyTotpAfterFill(bool value) { if (CopyTotpAfterFill != value) Update(copy => copy.CopyTotpAfterFill = value); }

    /// <seealso cref="VaultIdForSaving"/>
    public void SetVaultIdForSaving(long? value) { if (VaultIdForSaving != value) Update((copy) => copy.VaultIdForSaving = value); }

    /// <seealso cref="ActivateAppHotkey"/>
    public void SetActivateAppHotkey(string value) { if (ActivateAppHotkey != value) Update((copy) => copy.ActivateAppHotkey = value); }

    /// <seealso cref="TagLevelSeparator"/>
    public void SetTagLevelSeparator(string value) { if (TagLevelSeparator != value) Update((copy) => copy.TagLevelSeparator = value); }

    /// <seealso cref="LastAccountId"/>
    /// <seealso cref="LastVaultId"/>
    public void SetLastCompilation(long lastAccountId, long lastVaultId) { if (LastAccountId != lastAccountId || LastVaultId != lastVaultId) Update(copy => { copy.LastAccountId = lastAccountId; copy.LastVaultId = lastVaultId; }); }

    /// <seealso cref="CategoryFilter"/>
    public void SetCategoryFilter(string categoryFilter) { if (CategoryFilter != categoryFilter) Update((copy) => copy.CategoryFilter = categoryFilter); }

    /// <summary>
    /// Assigns configuration values provided by an app config table.
    /// </summary>
    /// <param name="db">Database in which `configRows` was enumerated from.</param>
    /// <param name="configRows">List of legacy configuration rows stored in app database.</param>
    /// <remarks>
    /// Upgrades are removed from the database after the value is applied to Settings.
    /// </remarks>
    public void UpgradeFromConfigTable(Db db, IEnumerable<ConfigRow> configRows)
    {
      // The whole upgrade is one Update, so OnUpdate runs once and sees every migrated value. It
      // runs even when no row is recognised.
      Update(copy => {
      foreach (var row in configRows) {
        // Rows that match a case, or whose name starts with ":", reach db.Remove. Other rows hit
        // continue and stay in the database.
        switch (row.Name) {
          case "AutoSaveIgnoreList":
            // This value goes to UserSecrets, not to this copy, but the row is still removed
            // below.
            The.UserSecrets.SetAutoSaveIgnoreList(row.Value);
            break;
          case "ConcealPasswords":
            // A value that is not "true" or "false", ignoring case, turns the setting off rather
            // than keeping the current value. The same applies to every bool row below.
            copy.ConcealPasswords = bool.TryParse(row.Value, out var concealPasswords) && concealPasswords;
            break;
          case ":clipboard:clearAfterSeconds":
            // An unparsable number becomes 0, which leaves the clipboard uncleared. The out
            // variable is reused by the AutoLockSeconds case.
            copy.ClearClipboardAfterSeconds = int.TryParse(row.Value, out var value) ? value : 0;
            break;
          case "UseEfs":
            copy.UseEfs = bool.TryParse(row.Value, out bool useEfs) && useEfs;
            break;
          case "LockOnSessionSwitch":
            copy.LockWhenWindowsLocked = bool.TryParse(row.Value, out bool lockWhenWindowsLocked) && lockWhenWindowsLocked;
            break;
          case "UseSgx":
            copy.UseSgx = bool.TryParse(row.Value, out bool useSgx) && useSgx;
            break;
          case "AutoLockSeconds":
            // An unparsable value becomes 0 here, not the JSON default of 600.
            copy.AutoLockSeconds = int.TryParse(row.Value, out value) ? value : 0;
            break;
          case "AutoSubmit":
            copy.AutoSubmit = bool.TryParse(row.Value, out bool autoSubmit) && autoSubmit;
            break;
          case "Animate":
            copy.Animate = bool.TryParse(row.Value, out bool animate) && animate;
            break;
          case "AutoSave":
            copy.AutoSave = bool.TryParse(row.Value, out bool autoSave) && autoSave;
            break;
          case "CopyTotpAfterFill":
            copy.CopyTotpAfterFill = bool.TryParse(row.Value, out bool copyTotpAfterFill) && copyTotpAfterFill;
            break;
          case "ActivateAppHotkey":
            // Copied as is, including null or an empty string. ToUserJson then compares it with
            // the base hotkey.
            copy.ActivateAppHotkey = row.Value;
            break;
          case ":update:isBetaEnabled":
            copy.IsBetaEnabled = bool.TryParse(row.Value, out bool isBetaEnabled) && isBetaEnabled;
            break;
          case ":update:autoUpdateOnAppLock":
            copy.AutoUpdateLockedApp = bool.TryParse(row.Value, out bool autoUpdateOnAppLock) && autoUpdateOnAppLock;
            break;
          default:
            // Unknown names with a leading ":" are dropped without being applied. A null name is
            // treated as not starting with ":" and is kept.
            if (row.Name?.StartsWith(":") ?? false) break;
            continue;
        }
        // Removal is only staged on db. Nothing here saves the change.
        db.Remove(row);
      }
      });
    }

    /// <summary>
    /// Returns settings in a format suitable for persisting in `user.json`.
    /// </summary>
    public JObject ToUserJson() {
      // The section and key names match the ones the constructor reads, so a written file reads
      // back to the same values.
      var json = new JObject {
        ["display"] = new JObject {
          ["fontSizeDelta"] = FontSizeDelta,
          ["tagLevelSeparator"] = TagLevelSeparator,
          ["sortBy"] = SortBy.ToString(),
          ["sidebarTab"] = SidebarTab.ToString(),
          ["useRichIcons"] = UseRichIcons,
          ["showDocumentPreview"] = ShowDocumentPreview,
          ["language"] = Language,
        },
        ["update"] = new JObject {
          ["autoUpdateLockedApp"] = AutoUpdateLockedApp,
          ["isBetaEnabled"] = IsBetaEnabled,
        },
        ["browser"] = new JObject {
          ["autoSubmit"] = AutoSubmit,
          ["animate"] = Animate,
          ["autoSave"] = AutoSave,
          ["copyTotpAfterFill"] = CopyTotpAfterFill,
        },
        ["security"] = new JObject {
          ["clearClipboardAfterSeconds"] = ClearClipboardAfterSeconds,
          ["useEfs"] = UseEfs,
          ["useSgx"] = UseSgx,
          ["lockWhenWindowsLocked"] = LockWhenWindowsLocked,
          ["autoLockSeconds"] = AutoLockSeconds,
          ["concealPasswords"] = ConcealPasswords,
          ["windowsShiftLToLock"] = WindowsShiftLToLock,
        }
      };
      // Zero means no account was recorded, so the key is left out. An explicit 0 is never
      // written.
      if (LastAccountId != 0) json["display"]["account"] = LastAccountId;
      if (LastVaultId != 0) json["display"]["vault"] = LastVaultId;
      // A null CategoryFilter stands for "All Categories" and is left out rather than written as
      // null.
      if (CategoryFilter != null) json["display"]["category"] = CategoryFilter;
      // The vault is written only when one is set. A null value leaves the key out.
      if (VaultIdForSaving.HasValue) json["browser"]["vaultIdForSaving"] = VaultIdForSaving.Value;
      // Reads only the base file's own hotkey. User values are not in BaseJson.
      var baseAtivateAppHotkeyValue = (BaseJson["browser"] as JObject)?["activateAppHotkey"] as JValue;
      // If the base has no string hotkey, the computed default stands in. This matches how the
      // constructor fills ActivateAppHotkey.
      string baseActivateAppHotkey = (baseAtivateAppHotkeyValue != null && baseAtivateAppHotkeyValue.Type == JTokenType.String) ? baseAtivateAppHotkeyValue.ToString() : DefaultActivateAppHotkey;
      // RemoveDefaults cannot drop a hotkey that is absent from the base JSON, so this compare
      // keeps the default out. For example, "#" is not written when "#" is also the computed
      // default.
      if (ActivateAppHotkey != baseActivateAppHotkey) json["browser"]["activateAppHotkey"] = ActivateAppHotkey;
      json["passwordGenerator"] = new JObject {
        ["mode"] = PasswordGeneratorMode,
        ["char"] = new JObject {
          ["length"] = PasswordGeneratorCharLength,
          ["useDigits"] = PasswordGeneratorCharUseDigits,
          ["useSymbols"] = PasswordGeneratorCharUseSymbols,
          ["useAmbiguous"] = PasswordGeneratorCharUseAmbiguous,
        },
        ["word"] = new JObject {
          ["length"] = PasswordGeneratorWordLength,
          ["separator"] = PasswordGeneratorWordSeparator,
        },
      };
      // Strips values equal to the base JSON, then drops sections that end up empty. For example,
      // autoLockSeconds 600 with a base value of 600 is removed, and if nothing else remains,
      // "security" goes too.
      RemoveDefaults(json, BaseJson);
      // Added after RemoveDefaults, so window layouts are always written in full and never
      // compared with the base.
      AddIfNotEmpty("windows", GetWindowsJson(), json);
      return json;
    }

    /// <summary>
    /// `json` is the fully merged JSON. `baseJson` is kept only for later diffs.
    /// </summary>
    private Settings(Action<Settings> update, JObject baseJson, JObject json)
    {
      OnUpdate = update;
      BaseJson = baseJson;

      DefaultActivateAppHotkey = The.AppHost.GetInstalledLanguages().Any(x => x == "de" || x == "es") ? "#" : @"\";

      // A default named with ?? applies only when its section exists. With the section missing,
      // values stay at false, 0 or null. For example, with no "security" section, AutoLockSeconds
      // is 0, not 600.
      if (json["database"] is JObject databaseSection) DatabasePath = Json.GetString(databaseSection, "path");
      if (json["update"] is JObject updateSection) {
        AutoUpdateLockedApp                = Json.GetBool(updateSection, "autoUpdateLockedApp") ?? false;
        DelayBeforeFirstCheckForUpdates    = Json.GetTimeSpan(updateSection, "delayBeforeFirstCheckForUpdates");
        IsAutoCheckingForUpdates           = Json.GetBool(updateSection, "isAutoCheckingForUpdates") ?? false;
        IsBetaEnabled                      = Json.GetBool(updateSection, "isBetaEnabled") ?? false;
        IsBetaVisible                      = Json.GetBool(updateSection, "isBetaVisible") ?? false;
        TimeBetweenCheckForUpdates         = Json.GetTimeSpan(updateSection, "timeBetweenCheckForUpdates");
        TimeBetweenCheckForBetaUpdates     = Json.GetTimeSpan(updateSection, "timeBetweenCheckForBetaUpdates");
      }
      if (json["browser"] is JObject browserSection) {
        BrowserMaxNativeMessagingConnections = Json.GetInt(browserSection, "maxNativeMessagingConnections") ?? 0;
        AutoSubmit                         = Json.GetBool(browserSection, "autoSubmit") ?? true;
        Animate                            = Json.GetBool(browserSection, "animate") ?? true;
        AutoSave                           = Json.GetBool(browserSection, "autoSave") ?? true;
        CopyTotpAfterFill                  = Json.GetBool(browserSection, "copyTotpAfterFill") ?? false;
        VaultIdForSaving                   = Json.GetLong(browserSection, "vaultIdForSaving");
        // A hotkey that is not a JSON string, such as a number or null, falls back to the computed
        // default.
        var activateAppHotkeyValue = (browserSection["activateAppHotkey"] as JValue) is JValue value && value.Type == JTokenType.String ? value.ToString() : DefaultActivateAppHotkey;
        ActivateAppHotkey = activateAppHotkeyValue;
      } else {
        // Set here as well because the hotkey must not stay null when there is no "browser"
        // section.
        ActivateAppHotkey = DefaultActivateAppHotkey;
      }
      if (json["display"] is JObject displaySection) {
        FontSizeDelta                      = Json.GetInt(displaySection, "fontSizeDelta") ?? 3;
        TagLevelSeparator                  = Json.GetString(displaySection, "tagLevelSeparator");
        // An unknown or missing value parses to SortBy.Title. It does not throw.
        SortBy                             = ParseSortBy(Json.GetString(displaySection, "sortBy"));
        SidebarTab                         = ParseSidebarTab(Json.GetString(displaySection, "sidebarTab"));
        UseRichIcons                       = Json.GetBool(displaySection, "useRichIcons") ?? true;
        ShowDocumentPreview                = Json.GetBool(displaySection, "showDocumentPreview") ?? true;
        ShowVaultIconsInAllVaults          = Json.GetBool(displaySection, "showVaultIconsInAllVaults") ?? false;
        ShowNoTags                         = Json.GetBool(displaySection, "showNoTags") ?? false;
        CanChangeLanguage                  = Json.GetBool(displaySection, "canChangeLanguage") ?? false;
        Language                           = Json.GetString(displaySection, "language");
        LastAccountId                      = Json.GetLong(displaySection, "account") ?? 0;
        LastVaultId                        = Json.GetLong(displaySection, "vault") ?? 0;
        CategoryFilter                     = Json.GetString(displaySection, "category");
      }
      if (json["watchtower"] is JObject watchtowerSection) {
        WatchtowerDelayBeforeFirstUpdate   = Json.GetTimeSpan(watchtowerSection, "delayBeforeFirstUpdate");
        WatchtowerTimeBetweenUpdates       = Json.GetTimeSpan(watchtowerSection, "timeBetweenUpdates");
      }
      // Entries that are not objects are skipped. Each layout is deep-cloned, so it does not share
      // tokens with the merged JSON.
      if (json["windows"] is JObject windowsSection) foreach (var property in windowsSection.Properties()) if (property.Value is JObject value) WindowLayouts[property.Name] = (JObject)value.DeepClone();

      if (json["passwordGenerator"] is JObject passwordGeneratorSection) {
        // The char and word values are only read when their own subsections exist. Otherwise
        // lengths stay 0 and strings stay null.
        PasswordGeneratorMode = Json.GetString(passwordGeneratorSection, "mode") ?? "char";
        PasswordGeneratorTag = Json.GetString(passwordGeneratorSection, "tag");
        if (passwordGeneratorSection["char"] is JObject charSection) {
          PasswordGeneratorCharLength = Json.GetInt(charSection, "length") ?? 24;
          PasswordGeneratorCharUseDigits = Json.GetBool(charSection, "useDigits") ?? false;
          PasswordGeneratorCharUseSymbols = Json.GetBool(charSection, "useSymbols") ?? false;
          PasswordGeneratorCharUseAmbiguous = Json.GetBool(charSection, "useAmbiguous") ?? false;
          PasswordGeneratorCharMin = Json.GetInt(charSection, "min") ?? 4;
          PasswordGeneratorCharMax = Json.GetInt(charSection, "max") ?? 64;
          PasswordGeneratorCharChars = Json.GetString(charSection, "chars");
          PasswordGeneratorCharDigits = Json.GetString(charSection, "digits");
          PasswordGeneratorCharSymbols = Json.GetString(charSection, "symbols");
          PasswordGeneratorCharAmbiguous = Json.GetString(charSection, "ambiguous");
        }
        if (passwordGeneratorSection["word"] is JObject wordSection) {
          PasswordGeneratorWordLength = Json.GetInt(wordSection, "length") ?? 4;
          PasswordGeneratorWordSeparator = Json.GetString(wordSection, "separator") ?? " ";
          PasswordGeneratorWordMin = Json.GetInt(wordSection, "min") ?? 3;
          PasswordGeneratorWordMax = Json.GetInt(wordSection, "max") ?? 10;
          PasswordGeneratorWordSeparators = Json.GetArray<JValue>(wordSection, "separators").Select(v => v.ToString()).ToArray();

        }
      }

      if (json["security"] is JObject securitySection) {
        ClearClipboardAfterSeconds         = Json.GetInt(securitySection, "clearClipboardAfterSeconds") ?? 0;
        UseEfs                             = Json.GetBool(securitySection, "useEfs") ?? false;
        UseSgx                             = Json.GetBool(securitySection, "useSgx") ?? false;
        LockWhenWindowsLocked              = Json.GetBool(securitySection, "lockWhenWindowsLocked") ?? true;
        AutoLockSeconds                    = Json.GetInt(securitySection, "autoLockSeconds") ?? 600;
        ConcealPasswords                   = Json.GetBool(securitySection, "concealPasswords") ?? true;
        WindowsShiftLToLock                = Json.GetBool(securitySection, "windowsShiftLToLock") ?? true;
      }
    }

    /// <summary>
    /// Gets the current settings centralized for the user.
    /// </summary>
    /// <seealso cref="ReadUserJson"/>
    public static Settings Create(Action<Settings> update)
    {
      // Checked here because every later setter passes the new copy to this callback.
      if (update == null) throw new ArgumentNullException(nameof(update));
      var baseJson = ReadBaseJson();
      var adminJson = ReadAdminJson();
      var userJson = ReadUserJson();
      // Admin values override bundled ones. Arrays are replaced rather than appended, and null
      // admin values do not erase bundled values.
      baseJson.Merge(adminJson, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace, MergeNullValueHandling = MergeNullValueHandling.Ignore });

      // The base is cloned before the user merge so that baseJson keeps no user values for
      // RemoveDefaults.
      var mergedJson = (baseJson.DeepClone() as JObject);
      // User values override admin ones under the same rules: arrays are replaced and nulls are
      // ignored.
      mergedJson.Merge(userJson, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace, MergeNullValueHandling = MergeNullValueHandling.Ignore });
      return new Settings(update, baseJson, mergedJson);
    }

    /// <summary>
    /// Returns the JSON representation of the base app settings.
    /// </summary>
    public static JObject ReadBaseJson() => TryRead(System.IO.Path.GetDirectoryName(typeof(Program).Assembly.Location), AppJsonFileName) ?? new JObject();

    /// <summary>
    /// Returns the JSON representation of the merged admin app settings.
    /// </summary>
    public static JObject ReadAdminJson() => TryRead(Environment.ExpandEnvironmentVariables(@"%localappdata%\1password\data"), AdminJsonFileName) ?? new JObject();

    /// <summary>
    /// Returns the JSON representation of the merged app settings for the current user.
    /// </summary>
    public static JObject ReadUserJson() => TryRead(Environment.ExpandEnvironmentVariables(@"%localappdata%\1password\data"), UserJsonFileName) ?? new JObject();

    /// <summary>
    /// Parses a value stored in `user.json`.
    /// </summary>
    private static SortBy ParseSortBy(string value) => value?.ToLowerInvariant() switch {
      "category" => SortBy.Category,
      "created" => SortBy.Created,
      "modified" => SortBy.Modified,
      "vault" => SortBy.Vault,
      _ => SortBy.Title,
    };

    /// <summary>
    /// Parses a value stored in `user.json`.
    /// </summary>
    private static SidebarTabs ParseSidebarTab(string value) => value?.ToLowerInvariant() switch {
      "security" => SidebarTabs.Security,
      "tags" => SidebarTabs.Tags,
      _ => SidebarTabs.Categories,
    };

    /// <summary>
    /// Returns an empty object when the file is missing, unreadable, or not a JSON object. Startup
    /// then goes on with defaults instead of failing.
    /// </summary>
    private static JObject TryRead(string path, string fileName)
    {
      try {
        path = System.IO.Path.Combine(path, fileName);
        // A file whose content does not parse to a JSON object falls through to the empty result.
        if (System.IO.File.Exists(path) && Json.TryParse(System.IO.File.ReadAllBytes(path)) is JObject value) return value;
      } catch (System.IO.FileNotFoundException) {
        // Do nothing.
      } catch (System.Security.SecurityException) {
        // Do nothing.
      } catch (System.IO.IOException) {
        // Do nothing.
      } catch (UnauthorizedAccessException) {
        // Do nothing.
      }
      return new JObject();
    }

    /// <summary>
    /// Changes go to a shallow copy, and this instance keeps its values. Callers must use the
    /// instance passed to OnUpdate.
    /// </summary>
    private void Update(Action<Settings> update)
    {
      var copy = (Settings)MemberwiseClone();
      update(copy);
      copy.OnUpdate(copy);
      // Required after the callback has made the copy current, so the write thread saves the new
      // values rather than the old ones.
      The.SettingsWriteThread.Require();
    }

    /// <summary>
    /// Mutates userJson in place. Keys with no counterpart in baseJson are always kept.
    /// </summary>
    private static void RemoveDefaults(JObject userJson, JObject baseJson) {
      // ToList takes a snapshot, so properties can be removed during the loop.
      foreach (var a in userJson.Properties().ToList()) switch (a.Value) {
        // A nested object with no matching base object falls to no case and is kept as a whole.
        case JObject family when baseJson[a.Name] is JObject baseFamily: {
          RemoveDefaults(family, baseFamily);
          if (family.Count == 0) a.Remove();
          break;
        }
        case JValue value: {
          var baseValue = baseJson[a.Name] as JValue;
          // Type and value must both match. For example, the integer 3 and the string "3" both
          // stay as written, and a null base value matches only a null user value.
          if (baseValue != null && value.Type == baseValue.Type && Equals(value.Value, baseValue.Value)) a.Remove();
          break;
        }
        // An empty array is dropped whether or not the base has it. Non-empty arrays are always
        // kept.
        case JArray array when array.Count == 0: {
          a.Remove();
          break;
        }
      }
    }

    private static void AddIfNotEmpty(string key, JObject section, JObject json) {
      // An empty section leaves the key out, so no empty "windows" object is written.
      if (section.Count > 0) json[key] = section;
    }

    private JObject GetWindowsJson() {
      var json = new JObject();
      // Only the dictionary is snapshotted. The layout objects are not cloned here.
      foreach (var a in WindowLayouts.ToList()) json[a.Key] = a.Value;
      return json;
    }
  }
}
