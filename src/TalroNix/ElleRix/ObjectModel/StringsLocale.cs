/*
 * Keeps the current interface language code and the JSON table of translated messages for it, and
 * tells bound listeners when either changes. Setting Locale is the only way a table is loaded,
 * because the Strings setter is private.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json.Linq;
using TalroNix.OnePassword;
// ReSharper disable ExplicitCallerInfoArgument

namespace TalroNix.ElleRix.ObjectModel
{
    /// <summary>
    /// This class is what enables the application to present
    /// translated user interface messages.
    /// </summary>
    public sealed class StringsLocale : INotifyPropertyChanged
    {
        #region - Event Delegates -

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion - Event Delegates-

        #region - Class Constructors -

        /// <summary>
        /// _Locale starts null, so this assignment passes the inequality check and loads the
        /// English table; no handler can be attached yet, so those notifications reach no one.
        /// </summary>
        public StringsLocale()
        {
            Locale = "en-US";
        }

        #endregion - Class Constructors -

        #region - Class Properties -

        /// <summary>
        /// The Locale setter does not check its value against this list.
        /// </summary>
        public IEnumerable<CodeTitle> AvailableLocales { get; } =
        new[] {
            new CodeTitle("en-US","English"),
            new CodeTitle("fr-FR","French"),
            new CodeTitle("de-DE","German"),
            new CodeTitle("it-IT","Italian"),
            new CodeTitle("ru-RU","Russian"),
            new CodeTitle("es-ES","Spanish")};

        public JObject Strings
        {
            get { return _Strings; }
            private set
            {
                _Strings = value;
                OnPropertyChanged(_JsonChangedEventArgs);
            }
        }

        public string Locale
        {
            get
            {
                return _Locale;
            }

            set
            {
                // Setting the same code again rereads nothing and raises no events.
                if (_Locale != value)
                {
                    _Locale = value;
                    // The resource name is built from the code, e.g. "de-DE" reads
                    // "TalroNix.ElleRix.Resources.strings-de-DE.json". Strings changes and is
                    // announced before Locale is.
                    Strings = Json.TryParse(CoreResources.ReadString($"TalroNix.ElleRix.Resources.strings-{Locale}.json"));
                    OnPropertyChanged(_LocaleChangedEventArgs);
                }
            }
        }

        #endregion - Class Properties -

        #region - Private Methods -

        private void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            // With no subscribers the event is null and the call is skipped.
            PropertyChanged?.Invoke(this, e);
        }

        #endregion - Private Methods -

        #region - Private Members -

        /// <summary>
        /// Each args object carries only a property name, so one static instance is reused for
        /// every notification.
        /// </summary>
        private static readonly PropertyChangedEventArgs _LocaleChangedEventArgs = new PropertyChangedEventArgs(nameof(Locale));
        private static readonly PropertyChangedEventArgs _JsonChangedEventArgs = new PropertyChangedEventArgs(nameof(Strings));

        private string _Locale;
        private JObject _Strings;

        #endregion - Private Members -
    }
}
