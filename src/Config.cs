/*
 * Holds application settings as typed properties on a singleton, backed by name/value string rows
 * in the Config table of the local database. ReadDatabaseAsync loads every row once and assigns
 * each writable property whose name matches a row, parsing the text by the property's type. Each
 * property setter that sees a changed value starts a write through SetAsync and then raises
 * PropertyChanged. Handlers are stored with the SynchronizationContext that was current when they
 * subscribed, and every notification is posted to that context. GetAsync and SetAsync also read
 * and write any named row directly.
 */
using TalroNix.OnePassword.Framework;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

using TalroNix.OnePassword.Core.LocalDatabase;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// Field initializers give each setting its default. Those defaults hold until
    /// ReadDatabaseAsync replaces the ones that have a stored row.
    /// </summary>
    internal sealed class Config : Singleton<Config>, INotifyPropertyChanged
    {
        /// <summary>
        /// When GetInstalledLanguages contains "de" or "es", the default hotkey is changed from
        /// "\\" to "#". The constructor writes the backing field directly, so nothing is persisted
        /// and no event is raised.
        /// </summary>
        public Config()
        {
            if (The.AppHost.GetInstalledLanguages().Any(x => x == "de" || x == "es"))
            {
                _ActivateAppHotkey = "#";
            }
        }

        /// <summary>
        /// The query runs on a thread pool thread with its own short-lived context. The dictionary
        /// is keyed by Name, and ToDictionary throws if two rows share a name. Values are assigned
        /// through the public setters by reflection. Any loaded value that differs from the current
        /// field is therefore written back and raises PropertyChanged like a user change.
        /// </summary>
        public async Task ReadDatabaseAsync()
        {
            var rows = await Task.Run(() =>
            {
                using (var context = new LocalContext())
                {
                    return context.Config.AsNoTracking().ToDictionary(x => x.Name);
                }
            });

            // Rows with no matching property are ignored. Properties with no row keep their
            // defaults, for example AutoLockSeconds stays 600.
            foreach (var property in KnownSettings)
            {
                ConfigRow config;
                // Matching uses the row name exactly as the setters store it, which is the
                // property name from nameof.
                if (!rows.TryGetValue(property.Name, out config))
                    continue;

                // bool.TryParse ignores case and accepts "True" and "False", which is what the
                // setters write. If the text does not parse, a bool keeps its current value and a
                // bool? is set to null.
                if (property.PropertyType == typeof(bool) ||
                    property.PropertyType == typeof(bool?))
                {
                    if (bool.TryParse(config.Value, out var boolValue))
                    {
                        property.SetValue(this, boolValue);
                    }
                    else if (property.PropertyType == typeof(bool?))
                    {
                        property.SetValue(this, null);
                    }
                }
                else if (property.PropertyType == typeof(int))
                {
                    // If the text does not parse, the int keeps its default. For example, "abc"
                    // for AutoLockSeconds leaves it at 600.
                    if (int.TryParse(config.Value, out var intValue))
                    {
                        property.SetValue(this, intValue);
                    }
                }
                else if (property.PropertyType == typeof(long) ||
                         property.PropertyType == typeof(long?))
                {
                    // AddItemsToVaultId saves null as "0", so after a reload it comes back as 0,
                    // not null. An unparseable value for a long? gives null.
                    if (long.TryParse(config.Value, out var longValue))
                    {
                        property.SetValue(this, longValue);
                    }
                    else if (property.PropertyType == typeof(long?))
                    {
                        property.SetValue(this, null);
                    }
                }
                else if (property.PropertyType == typeof(string))
                {
                    // A null row value leaves the string default in place. An empty string is
                    // assigned as it is.
                    if (config.Value != null)
                    {
                        property.SetValue(this, config.Value);
                    }
                }
                else if (property.PropertyType == typeof(byte[]))
                {
                    // Byte arrays are stored as Base64 text by their setters and decoded here.
                    property.SetValue(this, config.Value.ToBytesFromBase64());
                }
                else
                {
                    // Property types not listed above are skipped without changing anything.
                    continue;
                }
            }
        }

        /// <summary>
        /// Returns the Value of the first row with this exact name, or null when there is no such
        /// row. Each call reads with a new, non-tracking context.
        /// </summary>
        public async Task<string> GetAsync(string name)
        {
            var result = await Task.Run(() =>
            {
                using (var context = new LocalContext())
                {
                    return (string)context.Config
                                          .AsNoTracking()
                                          .Where(row => row.Name == name)
                                          .Select(row => row.Value)
                                          .FirstOrDefault();
                }
            });

            return result;
        }

        /// <summary>
        /// Inserts or updates the row with this name, running on a thread pool thread with its own
        /// context.
        /// </summary>
        public async Task SetAsync(string name, string value)
        {
            await Task.Run(() =>
            {
                using (var context = new LocalContext())
                {
                    // The row is loaded with tracking, so changing row.Value is enough for
                    // SaveChanges to issue an update.
                    var row = context.Config.Where(r => r.Name == name).FirstOrDefault();
                    if (row != null)
                    {
                        row.Value = value;
                    }
                    else
                    {
                        context.Config.Add(new ConfigRow()
                        {
                            Name = name,
                            Value = value
                        });
                    }

                    // false is passed for acceptAllChangesOnSuccess. The context is disposed right
                    // after, so its change tracker is never used again.
                    context.SaveChanges(false);
                }
            });
        }

        private void Set(string name, string value)
        {
            // The returned task is not awaited. The setter returns before the row is written, and
            // the write finishes later on the thread pool.
            var task = SetAsync(name, value);
        }

        /// <summary>
        /// Maps each handler to the context it is notified on. The handler delegate is the key, so
        /// adding an equal handler a second time keeps the first registration.
        /// </summary>
        private readonly ConcurrentDictionary<PropertyChangedEventHandler, SynchronizationContext> Subscribers = new ConcurrentDictionary<PropertyChangedEventHandler, SynchronizationContext>();

        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                // With no current context, for example on a thread pool thread, a plain
                // SynchronizationContext is used, and its Post queues the handler to the thread
                // pool.
                Subscribers.TryAdd(value, SynchronizationContext.Current ?? new SynchronizationContext());
            }

            remove
            {
                Subscribers.TryRemove(value, out var _);
            }
        }

        /// <summary>
        /// ToList takes a snapshot, so handlers added or removed during dispatch do not affect this
        /// loop. Post is asynchronous, so handlers run after the setter has returned, with this as
        /// sender.
        /// </summary>
        private void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            foreach (var subscriber in Subscribers.ToList())
            {
                subscriber.Value.Post(state => subscriber.Key(this, e), null);
            }
        }

        /// <summary>
        /// Each setting follows the same pattern: a cached event args, a backing field holding the
        /// default, and a setter. The setter does nothing for an equal value; otherwise it stores
        /// the value, starts a save and raises PropertyChanged.
        /// </summary>
        static readonly PropertyChangedEventArgs _ShowAdvancedOptionsChangedEventArgs = new PropertyChangedEventArgs(nameof(Config.ShowAdvancedOptions));
        private bool _ShowAdvancedOptions;
        /// <summary>
        /// bool.ToString() writes "True" or "False", which the bool branch of ReadDatabaseAsync
        /// parses back.
        /// </summary>
        public bool ShowAdvancedOptions { get { return _ShowAdvancedOptions; } set { if (_ShowAdvancedOptions != value) { _ShowAdvancedOptions = value; Set(nameof(ShowAdvancedOptions), value.ToString()); OnPropertyChanged(_ShowAdvancedOptionsChangedEventArgs); } } }

        static readonly PropertyChangedEventArgs _SkipHelperRegistrationChangedEventArgs = new PropertyChangedEventArgs(nameof(Config.SkipHelperRegistration));
        private bool _SkipHelperRegistration;
        public bool SkipHelperRegistration { get { return _SkipHelperRegistration; } set { if (_SkipHelperRegistration != value) { _SkipHelperRegistration = value; Set(nameof(SkipHelperRegistration), value.ToString()); OnPropertyChanged(_SkipHelperRegistrationChangedEventArgs); } } }

        private bool _WindowsAccentColor;
        static readonly PropertyChangedEventArgs _WindowsAccentColorChangedEventArgs = new PropertyChangedEventArgs(nameof(Config.WindowsAccentColor));
        public bool WindowsAccentColor { get { return _WindowsAccentColor; } set { if (_WindowsAccentColor != value) { _WindowsAccentColor = value; Set(nameof(WindowsAccentColor), value.ToString()); OnPropertyChanged(_WindowsAccentColorChangedEventArgs); } } }

        /// <summary>
        /// The event args name is taken from the property Speak, so listeners matching on "Speak"
        /// get a match.
        /// </summary>
        static readonly PropertyChangedEventArgs _ShowSpeakButtonChangedEventArgs = new PropertyChangedEventArgs(nameof(Config.Speak));
        private bool _Speak;
        public bool Speak { get { return _Speak; } set { if (_Speak != value) { _Speak = value; Set(nameof(Speak), value.ToString()); OnPropertyChanged(_ShowSpeakButtonChangedEventArgs); } } }

        static readonly PropertyChangedEventArgs _ConcealPasswordsChangedEventArgs = new PropertyChangedEventArgs(nameof(Config.ConcealPasswords));
        /// <summary>
        /// Defaults to true, so the setting is on until a stored row says otherwise.
        /// </summary>
        private bool _ConcealPasswords = true;
        public bool ConcealPasswords { get { return _ConcealPasswords; } set { if (_ConcealPasswords != value) { _ConcealPasswords = value; Set(nameof(ConcealPasswords), value.ToString()); OnPropertyChanged(_ConcealPasswordsChangedEventArgs); } } }

        static readonly PropertyChangedEventArgs _UseEfsChangedEventArgs = new PropertyChangedEventArgs(nameof(Config.UseEfs));
        private bool _UseEfs;
        public bool UseEfs { get { return _UseEfs; } set { if (_UseEfs != value) { _UseEfs = value; Set(nameof(UseEfs), value.ToString()); OnPropertyChanged(_UseEfsChangedEventArgs); } } }

        static readonly PropertyChangedEventArgs _UseSgxChangedEventArgs = new PropertyChangedEventArgs(nameof(Config.UseSgx));
        private bool _UseSgx;
        public bool UseSgx { get { return _UseSgx; } set { if (_UseSgx != value) { _UseSgx = value; Set(nameof(UseSgx), value.ToString()); OnPropertyChanged(_UseSgxChangedEventArgs); } } }

        static readonly PropertyChangedEventArgs _WindowsShiftLToLockChangedEventArgs = new PropertyChangedEventArgs(nameof(Config.WindowsShiftLToLock));
        private bool _WindowsShiftLToLock = true;
        public bool WindowsShiftLToLock { get { return _WindowsShiftLToLock; } set { if (_WindowsShiftLToLock != value) { _WindowsShiftLToLock = value; Set(nameof(WindowsShiftLToLock), value.ToString()); OnPropertyChanged(_WindowsShiftLToLockChangedEventArgs); } } }

        static readonly PropertyChangedEventArgs _AutoLockSecondsChangedEventArgs = new PropertyChangedEventArgs(nameof(Config.AutoLockSeconds));
        /// <summary>
        /// Stored as a decimal string, for example 600 becomes "600", and read back by
        /// int.TryParse.
        /// </summary>
        private int _AutoLockSeconds = 600;
        public int AutoLockSeconds { get { return _AutoLockSeconds; } set { if (_AutoLockSeconds != value) { _AutoLockSeconds = value; Set(nameof(AutoLockSeconds), value.ToString()); OnPropertyChanged(_AutoLockSecondsChangedEventArgs); } } }

        static readonly PropertyChangedEventArgs _LastVaultIdChangedEventArgs = new PropertyChangedEventArgs(nameof(Config.LastVaultId));
        private long _LastVaultId;
        public long LastVaultId { get { return _LastVaultId; } set { if (_LastVaultId != value) { _LastVaultId = value; Set(nameof(LastVaultId), value.ToString()); OnPropertyChanged(_LastVaultIdChangedEventArgs); } } }

        static readonly PropertyChangedEventArgs _LastMiniVaultIdChangedEventArgs = new PropertyChangedEventArgs(nameof(Config.LastMiniVaultId));
        private long _LastMiniVaultId;
        public long LastMiniVaultId { get { return _LastMiniVaultId; } set { if (_LastMiniVaultId != value) { _LastMiniVaultId = value; Set(nameof(LastMiniVaultId), value.ToString()); OnPropertyChanged(_LastMiniVaultIdChangedEventArgs); } } }

        private long? _AddItemsToVaultId;
        static readonly PropertyChangedEventArgs _AddItemsToVaultIdChangedEventArgs = new PropertyChangedEventArgs(nameof(Config.AddItemsToVaultId));
        /// <summary>
        /// The value is compared as a nullable, so changing from null to 0 counts as a change. Both
        /// values are persisted as "0".
        /// </summary>
        public long? AddItemsToVaultId { get => _AddItemsToVaultId; set { if (_AddItemsToVaultId != value) { _AddItemsToVaultId = value; Set(nameof(AddItemsToVaultId), (value ?? 0).ToString()); OnPropertyChanged(_AddItemsToVaultIdChangedEventArgs); } } }

        static readonly PropertyChangedEventArgs _BrowseButtonActionChangedEventArgs = new PropertyChangedEventArgs(nameof(Config.BrowseButtonAction));
        /// <summary>
        /// The default string is used until a stored row supplies another value.
        /// </summary>
        private string _BrowseButtonAction = "OpenInternalBrowserAndFill";
        public string BrowseButtonAction { get { return _BrowseButtonAction; } set { if (_BrowseButtonAction != value) { _BrowseButtonAction = value; Set(nameof(BrowseButtonAction), value.ToString()); OnPropertyChanged(_BrowseButtonActionChangedEventArgs); } } }

        static readonly PropertyChangedEventArgs _ActivateAppHotkeyChangedEventArgs = new PropertyChangedEventArgs(nameof(Config.ActivateAppHotkey));
        private String _ActivateAppHotkey = "\\";
        /// <summary>
        /// Starts as "\\", or as "#" after the constructor's language check. A stored row overrides
        /// either default on load.
        /// </summary>
        public string ActivateAppHotkey { get { return _ActivateAppHotkey; } set { if (_ActivateAppHotkey != value) { _ActivateAppHotkey = value; Set(nameof(ActivateAppHotkey), value.ToString()); OnPropertyChanged(_ActivateAppHotkeyChangedEventArgs); } } }

        static readonly PropertyChangedEventArgs _UseConsentVerifierChangedEventArgs = new PropertyChangedEventArgs(nameof(Config.UseConsentVerifier));
        private bool _UseConsentVerifier = true;
        public bool UseConsentVerifier { get { return _UseConsentVerifier; } set { if (_UseConsentVerifier != value) { _UseConsentVerifier = value; Set(nameof(UseConsentVerifier), value.ToString()); OnPropertyChanged(_UseConsentVerifierChangedEventArgs); } } }

        static readonly PropertyChangedEventArgs _StopLongRunningScriptsChangedEventArgs = new PropertyChangedEventArgs(nameof(Config.StopLongRunningScripts));
        private bool _StopLongRunningScripts = true;
        public bool StopLongRunningScripts { get { return _StopLongRunningScripts; } set { if (_StopLongRunningScripts != value) { _StopLongRunningScripts = value; Set(nameof(StopLongRunningScripts), value.ToString()); OnPropertyChanged(_StopLongRunningScriptsChangedEventArgs); } } }

        static readonly PropertyChangedEventArgs _LockOnSessionSwitchChangedEventArgs = new PropertyChangedEventArgs(nameof(Config.LockOnSessionSwitch));
        private bool _LockOnSessionSwitch = true;
        public bool LockOnSessionSwitch { get { return _LockOnSessionSwitch; } set { if (_LockOnSessionSwitch != value) { _LockOnSessionSwitch = value; Set(nameof(LockOnSessionSwitch), value.ToString()); OnPropertyChanged(_LockOnSessionSwitchChangedEventArgs); } } }

        static readonly PropertyChangedEventArgs _EncryptedMasterKeyChangedEventArgs = new PropertyChangedEventArgs(nameof(Config.EncryptedMasterKey));
        private byte[] _EncryptedMasterKey;
        /// <summary>
        /// Comparing Base64 strings compares the bytes rather than the array reference. Assigning a
        /// new array with the same bytes does not save or notify.
        /// </summary>
        public byte[] EncryptedMasterKey { get { return _EncryptedMasterKey; } set { if (value.ToBase64() != _EncryptedMasterKey.ToBase64()) { _EncryptedMasterKey = value; Set(nameof(EncryptedMasterKey), value.ToBase64()); OnPropertyChanged(_EncryptedMasterKeyChangedEventArgs); } } }


        static readonly PropertyChangedEventArgs _EncryptedProxyCredentialsChangedEventArgs = new PropertyChangedEventArgs(nameof(Config.EncryptedProxyCredentials));
        /// <summary>
        /// Raised synchronously on the setter's thread with the new array, unlike PropertyChanged,
        /// which is posted to each subscriber's context.
        /// </summary>
        public event Action<byte[]> EncryptedProxyCredentialsChanged;
        private byte[] _EncryptedProxyCredentials;
        /// <summary>
        /// The sequence is store, start the save, post PropertyChanged, then invoke
        /// EncryptedProxyCredentialsChanged.
        /// </summary>
        public byte[] EncryptedProxyCredentials { get { return _EncryptedProxyCredentials; } set { if (value.ToBase64() != _EncryptedProxyCredentials.ToBase64()) { _EncryptedProxyCredentials = value; Set(nameof(EncryptedProxyCredentials), value.ToBase64()); OnPropertyChanged(_EncryptedProxyCredentialsChangedEventArgs); EncryptedProxyCredentialsChanged?.Invoke(_EncryptedProxyCredentials); } } }

        static readonly PropertyChangedEventArgs _EncryptedHockeyAppConfigChangedEventArgs = new PropertyChangedEventArgs(nameof(Config.EncryptedHockeyAppConfig));
        private byte[] _EncryptedHockeyAppConfig;
        /// <summary>
        /// Uses the same Base64 comparison and storage as the other byte array settings.
        /// </summary>
        public byte[] EncryptedHockeyAppConfig { get { return _EncryptedHockeyAppConfig; } set { if (value.ToBase64() != _EncryptedHockeyAppConfig.ToBase64()) { _EncryptedHockeyAppConfig = value; Set(nameof(EncryptedHockeyAppConfig), value.ToBase64()); OnPropertyChanged(_EncryptedHockeyAppConfigChangedEventArgs); } } }

        static readonly PropertyChangedEventArgs _CopyTotpAfterFillChangedEventArgs = new PropertyChangedEventArgs(nameof(Config.CopyTotpAfterFill));
        private bool _CopyTotpAfterFill;
        /// <summary>
        /// ToString with InvariantCulture produces the same "True" or "False" text as the
        /// parameterless overload.
        /// </summary>
        public bool CopyTotpAfterFill { get { return _CopyTotpAfterFill; } set { if (_CopyTotpAfterFill != value) { _CopyTotpAfterFill = value; Set(nameof(CopyTotpAfterFill), value.ToString(CultureInfo.InvariantCulture)); OnPropertyChanged(_CopyTotpAfterFillChangedEventArgs); } } }

        static readonly PropertyChangedEventArgs _AutoSubmitChangedEventArgs = new PropertyChangedEventArgs(nameof(Config.AutoSubmit));
        private bool _AutoSubmit = true;
        public bool AutoSubmit { get { return _AutoSubmit; } set { if (_AutoSubmit != value) { _AutoSubmit = value; Set(nameof(AutoSubmit), value.ToString(CultureInfo.InvariantCulture)); OnPropertyChanged(_AutoSubmitChangedEventArgs); } } }

        static readonly PropertyChangedEventArgs _AnimateChangedEventArgs = new PropertyChangedEventArgs(nameof(Config.Animate));
        private bool _Animate = true;
        public bool Animate { get { return _Animate; } set { if (_Animate != value) { _Animate = value; Set(nameof(Animate), value.ToString(CultureInfo.InvariantCulture)); OnPropertyChanged(_AnimateChangedEventArgs); } } }

        static readonly PropertyChangedEventArgs _AutoSaveChangedEventArgs = new PropertyChangedEventArgs(nameof(Config.AutoSave));
        private bool _AutoSave = true;
        public bool AutoSave { get { return _AutoSave; } set { if (_AutoSave != value) { _AutoSave = value; Set(nameof(AutoSave), value.ToString(CultureInfo.InvariantCulture)); OnPropertyChanged(_AutoSaveChangedEventArgs); } } }

        static readonly PropertyChangedEventArgs _schema_versionChangedEventArgs = new PropertyChangedEventArgs(nameof(Config.schema_version));
        private string _schema_version;
        /// <summary>
        /// Persisted and loaded like any other string setting, because it is a writable property of
        /// this class.
        /// </summary>
        public string schema_version { get { return _schema_version; } set { if (_schema_version != value) { _schema_version = value; Set(nameof(schema_version), value.ToString()); OnPropertyChanged(_schema_versionChangedEventArgs); } } }

        static readonly PropertyChangedEventArgs _AutoSaveIgnoreListChangedEventArgs = new PropertyChangedEventArgs(nameof(Config.AutoSaveIgnoreList));
        private string _AutoSaveIgnoreList;
        public string AutoSaveIgnoreList { get { return _AutoSaveIgnoreList; } set { if (_AutoSaveIgnoreList != value) { _AutoSaveIgnoreList = value; Set(nameof(AutoSaveIgnoreList), value.ToString()); OnPropertyChanged(_AutoSaveIgnoreListChangedEventArgs); } } }

        /// <summary>
        /// Only properties declared on Config with a setter are included. Any new settable property
        /// of a handled type is therefore loaded automatically by matching its name to a row. The
        /// array is built once, when the type is initialized.
        /// </summary>
        private static PropertyInfo[] KnownSettings = Enumerable.Where(typeof(Config).GetTypeInfo().DeclaredProperties, property => property.CanWrite).ToArray();
    }
}
