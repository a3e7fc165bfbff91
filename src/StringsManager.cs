/*
 * Holds the UI string table as a JObject for the selected locale and raises PropertyChanged when
 * it changes. Setting Locale loads the base strings.json and merges the locale's own file over it,
 * so keys missing from a translation keep their default text. The constructor sets en-US, which
 * performs the first load.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace TalroNix.OnePassword {
    public sealed class StringsManager : INotifyPropertyChanged {
        public JObject Strings {
            get { return _Strings; }
            private set {
                _Strings = value;
                OnPropertyChanged(_JsonChangedEventArgs);
            }
        }
        private static readonly PropertyChangedEventArgs _JsonChangedEventArgs = new PropertyChangedEventArgs(nameof(Strings));
        private JObject _Strings;

        public IEnumerable<CodeTitle> AvailableLocales { get; } = new[] {
            new CodeTitle("en-US", "English"),
            new CodeTitle("fr-FR", "French"),
            new CodeTitle("de-DE", "German"),
            new CodeTitle("it-IT", "Italian"),
            new CodeTitle("ru-RU", "Russian"),
            new CodeTitle("es-ES", "Spanish"),
        };

        public string Locale {
            get { return _Locale; }
            set {
                // Assigning the current locale again does nothing; the first assignment always
                // loads, because _Locale starts as null.
                if(_Locale != value) {
                    _Locale = value;
                    var defaultLocaleStrings = Json.TryParse(CoreResources.ReadString("TalroNix.OnePassword.Resources.strings.json"));
                    var strings = Json.TryParse(CoreResources.ReadString(string.Format("TalroNix.OnePassword.Resources.strings-{0}.json", Locale)));
                    // Arrays in the locale file replace the default arrays whole, and null values
                    // in it overwrite the defaults instead of being ignored.
                    defaultLocaleStrings.Merge(strings, new JsonMergeSettings {
                        MergeArrayHandling = MergeArrayHandling.Replace,
                        MergeNullValueHandling = MergeNullValueHandling.Merge,
                    });
                    // Strings is replaced and announced before the Locale event, so a handler
                    // reacting to Locale already sees the new table.
                    Strings = defaultLocaleStrings;
                    OnPropertyChanged(_LocaleChangedEventArgs);
                }
            }
        }
        private static readonly PropertyChangedEventArgs _LocaleChangedEventArgs = new PropertyChangedEventArgs(nameof(Locale));
        private string _Locale;

        public event PropertyChangedEventHandler PropertyChanged;

        public StringsManager() {
            Locale = "en-US";
        }

        private void OnPropertyChanged(PropertyChangedEventArgs e) => PropertyChanged?.Invoke(this, e);
    }
}
