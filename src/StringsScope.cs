/*
 * Exposes one section of the application's string table as a JObject. Setting Section rebinds the
 * Text property one-way to The.Strings, along an indexer path built from the dotted section name,
 * so Text follows changes in the source. The converter passes JObject values through and turns any
 * other value into null.
 */
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace TalroNix.OnePassword
{
    public sealed class StringsScope : DependencyObject
    {
        #region Dependency Properties

        /// <summary>
        /// Every change of Section, including the first one set from XAML, rebuilds the binding.
        /// </summary>
        public static readonly DependencyProperty SectionProperty = DependencyProperty.Register(
                                                                    nameof(Section),
                                                                    typeof(string),
                                                                    typeof(StringsScope),
                                                                    new PropertyMetadata(null, (d, e) => ((StringsScope)d).OnSectionChanged()));

        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
                                                                nameof(Text),
                                                                typeof(JObject),
                                                                typeof(StringsScope),
                                                                new PropertyMetadata(null));

        #endregion // Dependency Properties

        #region Public Properties

        public string Section
        {
            get { return (string)GetValue(SectionProperty); }
            set { SetValue(SectionProperty, value); }
        }

        public JObject Text
        {
            get { return (JObject)GetValue(TextProperty); }
            // The setter is private because Text is filled by the binding that OnSectionChanged
            // installs.
            private set { SetValue(TextProperty, value); }
        }

        #endregion // Public Properties

        #region Helpers

        private void OnSectionChanged()
        {
            var source = The.Strings;
            // For example, the Section "login.buttons" gives the path Strings[login][buttons],
            // which indexes the source's Strings property once per dot-separated segment.
            var path = $"Strings{string.Join("", Section.Split('.').Select(x => $"[{x}]"))}";

            var binding = new Binding() {
                Path = new PropertyPath(path),
                Source = source,
                Mode = BindingMode.OneWay,
                Converter = new JObjectConverter(),
            };

            // This replaces any earlier binding on TextProperty.
            BindingOperations.SetBinding(this, TextProperty, binding);
        }

        #endregion // Helpers

        #region Nested Types

        private sealed class JObjectConverter : ValueConverter
        {
            protected override object Convert(object value, object parameter)
            {
                // The 'as' cast yields null for values that are not JObjects, such as leaf values.
                return value as JObject;
            }
        }

        #endregion // Nested Types
    }
}
