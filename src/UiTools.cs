/*
 * Extension for search boxes that pairs double quotes automatically as the user types, and returns
 * the resulting text to search with.
 */
using System.Linq;
using System.Windows.Controls;

namespace TalroNix.OnePassword
{
    internal static class UiTools
    {
        /// <summary>
        /// Inspects a change event on a text box, and attempts to improve input behaviour.
        /// </summary>
        public static string GetSearchText(this TextBox textBox, TextChangedEventArgs e)
        {
            var text = textBox.Text;

            // Complete matching quotes
            if (e.Changes.Count == 1)
            {
                var change = e.Changes.First();
                // Typing '"' at the end inserts a second quote and puts the caret between the two.
                // For example, abc then '"' gives abc"|".
                if (change.AddedLength == 1 &&
                    change.Offset + 1 == text.Length &&
                    change.RemovedLength == 0 &&
                    text[change.Offset] == '"')
                {
                    text = text.Insert(change.Offset, "\"");
                    // SetCurrentValue keeps any binding on Text in place.
                    textBox.SetCurrentValue(TextBox.TextProperty, text);
                    textBox.Select(change.Offset + 1, 0);
                }
                else if (change.AddedLength == 1 &&
                         text.Length > change.Offset + 1 &&
                         text[change.Offset] == '"' &&
                         text[change.Offset + 1] == '"' &&
                         change.RemovedLength == 0)
                {
                    text = text.Remove(change.Offset, 1);
                    textBox.SetCurrentValue(TextBox.TextProperty, text);
                    textBox.Select(change.Offset + 1, 0);
                }
            }

            return text;
        }
    }
}
