/*
 * Holds editable wrappers and option models backed by JSON. AutoSubmitPart and ScopePart read and
 * write a single key on a shared overview JObject in place, removing the key to restore the
 * default, and raise change notifications. PasswordGenerator parses character and word settings,
 * can write the active mode back to JSON, and can generate a character password. StringsManager
 * loads the base string table, overlays the table for the chosen locale, and notifies listeners.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace TalroNix.OnePassword.ObjectModel
{
    internal sealed class AutoSubmitPart: Part
    {
        private static readonly PropertyChangedEventArgs _ValueChangedEventArgs = new PropertyChangedEventArgs(nameof(Value));

        private readonly JObject OverviewJson;

        public AutoSubmits Value
        {
            get
            {
                // The key is matched without regard to case, so "Never" and "NEVER" both count as
                // never; a missing or unrecognized value reads as Default.
                var s = Json.GetString(OverviewJson, "autosubmit");
                if (StringComparer.OrdinalIgnoreCase.Equals("never", s)) return AutoSubmits.Never;
                if (StringComparer.OrdinalIgnoreCase.Equals("always", s)) return AutoSubmits.Always;
                return AutoSubmits.Default;
            }
            set
            {
                switch (value)
                {
                    case AutoSubmits.Always: OverviewJson["autosubmit"] = "always"; break;
                    case AutoSubmits.Never: OverviewJson["autosubmit"] = "never"; break;
                    // Default is stored as the absence of the key rather than as a value, so the
                    // overview JSON stays minimal.
                    default: OverviewJson.Remove("autosubmit"); break;
                }
                OnPropertyChanged(_ValueChangedEventArgs);
            }
        }

        public AutoSubmitPart(JObject overviewJson)
        {
            OverviewJson = overviewJson ?? throw new ArgumentNullException(nameof(overviewJson));
        }
    }

    internal sealed class PasswordGenerator
    {
        public CharPasswordOptions Char { get; }

        public WordPasswordOptions Word { get; }

        public string Tag { get; set; }

        public string Mode { get; set; }

        public PasswordGenerator(JObject json)
        {
            Tag = Json.GetString(json, "tag");
            Mode = Json.GetString(json, "mode");
            Char = new CharPasswordOptions(json?["char"] as JObject);
            Word = new WordPasswordOptions(json?["word"] as JObject);
        }

        /// <summary>
        /// Only the active mode is written, and numbers and booleans are stored as strings; for
        /// example a character length of 20 with digits on gives
        /// {"mode":"char","char":{"length":"20","useDigits":"True",…}}. A mode other than char or
        /// word produces an empty object.
        /// </summary>
        public JObject ToJson()
        {
            var json = new JObject();

            // The mode is compared after lowercasing, so "Char" and "CHAR" both select the
            // character branch.
            switch (Mode?.ToLowerInvariant())
            {
                case "char":
                    json["mode"] = "char";
                    json["char"] = new JObject
                    {
                        ["length"] = Char.Length.ToString(),
                        ["useDigits"] = Char.UseDigits.ToString(),
                        ["useSymbols"] = Char.UseSymbols.ToString(),
                        ["useAmbiguous"] = Char.UseAmbiguous.ToString(),
                    };
                    break;

                case "word":
                    json["mode"] = "word";
                    json["word"] = new JObject
                    {
                        ["length"] = Word.Length.ToString(),
                        ["separator"] = Word.Separator,
                    };
                    break;
            }

            return json;
        }

        public sealed class CharPasswordOptions
        {
            public int Min { get; private set; }

            public int Max { get; private set; }

            public int Length { get; set; }

            public bool UseDigits { get; set; }

            public bool UseSymbols { get; set; }

            public bool UseAmbiguous { get; set; }

            public string Chars { get; private set; }

            public string Digits { get; private set; }

            public string Symbols { get; private set; }

            public string Ambiguous { get; private set; }

            public CharPasswordOptions(JObject json)
            {
                Min = Json.GetInt(json, "min") ?? 0;
                Max = Json.GetInt(json, "max") ?? 0;
                Length = Json.GetInt(json, "length") ?? 0;
                UseDigits = Json.GetBool(json, "useDigits") ?? false;
                UseSymbols = Json.GetBool(json, "useSymbols") ?? false;
                UseAmbiguous = Json.GetBool(json, "useAmbiguous") ?? false;
                Chars = Json.GetString(json, "chars");
                Digits = Json.GetString(json, "digits");
                Symbols = Json.GetString(json, "symbols");
                Ambiguous = Json.GetString(json, "ambiguous");
            }

            /// <summary>
            /// Builds the character pool from Chars, adds digits and symbols if they are enabled,
            /// then removes the ambiguous characters unless those are allowed. Union and Except
            /// also drop duplicates; for example Chars "abc" with Digits "12" gives the pool
            /// "abc12". With Length 0 the result is an empty string.
            /// </summary>
            public string GeneratePassword()
            {
                var charQuery = Chars.AsQueryable();

                if (UseDigits)
                {
                    charQuery = charQuery.Union(Digits);
                }

                if (UseSymbols)
                {
                    charQuery = charQuery.Union(Symbols);
                }

                if (!UseAmbiguous)
                {
                    charQuery = charQuery.Except(Ambiguous);
                }

                var allChars = charQuery.ToArray();
                // Four random bytes are drawn per output character. Values at or above the
                // largest multiple of the character count are drawn again, so every index is
                // equally likely.
                var randomChars = new char[Length];
                var count = (ulong)allChars.Length;

                for (var i = 0; i < Length; i++)
                {
                    // With 62 characters, 2^32 / 62 rounds down to 69273666, which multiplied by
                    // 62 gives 4294967292. The four highest 32-bit values are therefore redrawn,
                    // and every index from 0 to 61 is hit by exactly 69273666 values.
                    var limit = (1UL << 32) / count * count;
                    ulong value;
                    do
                    {
                        value = BitConverter.ToUInt32(Cryptography.GenerateRandom(4), 0);
                    }
                    while (value >= limit);
                    var index = (int)(value % count);
                    randomChars[i] = allChars[index];
                }

                return new string(randomChars);
            }
        }

        public sealed class WordPasswordOptions
        {
            public int Min { get; private set; }

            public int Max { get; private set; }

            public int Length { get; set; }

            public string Separator { get; set; }

            public string[] Separators { get; private set; }

            /// <summary>
            /// All counts fall back to 0 and the separator to null when the JSON or a key is
            /// missing.
            /// </summary>
            public WordPasswordOptions(JObject json)
            {
                Min = Json.GetInt(json, "min") ?? 0;
                Max = Json.GetInt(json, "max") ?? 0;
                Length = Json.GetInt(json, "length") ?? 0;
                Separator = Json.GetString(json, "separator");
                Separators = Json.GetArray<JValue>(json, "separators").Select(v => v.ToString()).ToArray();
            }
        }
    }

    internal sealed class ScopePart : Part
    {
        private static readonly PropertyChangedEventArgs _ValueChangedEventArgs = new PropertyChangedEventArgs(nameof(Value));

        private readonly JObject OverviewJson;

        public bool Value
        {
            // Only the word "Never", in any case, reads as true; a missing or different value
            // reads as false.
            get => StringComparer.OrdinalIgnoreCase.Equals("Never", Json.GetString(OverviewJson, "scope"));
            set
            {
                if (value)
                {
                    OverviewJson["scope"] = "Never";
                }
                else
                {
                    // Clearing the flag removes the key instead of writing another value.
                    OverviewJson.Remove("scope");
                }
                OnPropertyChanged(_ValueChangedEventArgs);
            }
        }

        public ScopePart(JObject overviewJson)
        {
            OverviewJson = overviewJson ?? throw new ArgumentNullException(nameof(overviewJson));
        }
    }

    public sealed class StringsManager : INotifyPropertyChanged
    {
        private static readonly PropertyChangedEventArgs _LocaleChangedEventArgs = new PropertyChangedEventArgs(nameof(Locale));
        private static readonly PropertyChangedEventArgs _JsonChangedEventArgs = new PropertyChangedEventArgs(nameof(Strings));

        private string _Locale;
        private JObject _Strings;

        public JObject Strings { get => _Strings; private set { _Strings = value; OnPropertyChanged(_JsonChangedEventArgs); } }


        public string Locale
        {
            get
            {
                return _Locale;
            }
            // Setting the same locale again does nothing, so the resource files are read only when
            // the locale really changes.
            set
            {
                if (_Locale != value)
                {
                    // The field is set before the files are read because the locale file name is
                    // built from the Locale getter.
                    _Locale = value;
                    var strings = Json.TryParse(CoreResources.ReadString($"TalroNix.OnePassword.Resources.strings.json"));
                    var stringsLocale = Json.TryParse(CoreResources.ReadString($"TalroNix.OnePassword.Resources.strings-{Locale}.json"));
                    // Entries for the locale override entries in the base table. Arrays are
                    // replaced rather than combined, and nulls in the locale file overwrite base
                    // values. Keys missing from the locale file keep their base text.
                    strings.Merge(stringsLocale, new JsonMergeSettings
                    {
                        MergeArrayHandling = MergeArrayHandling.Replace,
                        MergeNullValueHandling = MergeNullValueHandling.Merge,
                    });
                    // Strings raises its notification before Locale does, so a listener reacting
                    // to Locale already sees the merged table.
                    Strings = strings;
                    OnPropertyChanged(_LocaleChangedEventArgs);
                }

            }
        }

        public IEnumerable<CodeTitle> AvailableLocales { get; } = new[]
        {
            new CodeTitle("en-US", "English"),
            new CodeTitle("fr-FR", "French"),
            new CodeTitle("de-DE", "German"),
            new CodeTitle("it-IT", "Italian"),
            new CodeTitle("ru-RU", "Russian"),
            new CodeTitle("es-ES", "Spanish"),
        };

        public StringsManager()
        {
            // The backing field starts as null, so this assignment always passes the change check
            // and loads the initial tables.
            Locale = "en-US";
        }

        #region INotifyPropertyChanged

        private void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion INotifyPropertyChanged
    }
}
