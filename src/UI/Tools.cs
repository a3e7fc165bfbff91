/*
 * Holds small WPF helpers. One pairs double quotes automatically as the user types in a search
 * box. One converter chooses between a downloaded rich icon and a packaged category image. A
 * template selector base class hands selection to a single abstract method.
 */
using TalroNix.OnePassword.UI.Views;
using TalroNix.OnePassword.UI.ViewModels;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace TalroNix.OnePassword.UI
{
    internal static class UiTools
    {
        /// <summary>
        /// Only single-change edits that add exactly one character are handled; other edits return
        /// the text unchanged.
        /// </summary>
        public static string GetSearchText(this TextBox textBox, TextChangedEventArgs e)
        {
            var text = textBox.Text;

            if (e.Changes.Count == 1)
            {
                var change = e.Changes.First();
                // A quote typed at the end gets a closing partner and the caret is placed between
                // the two; for example typing " after ab gives ab"" with the caret at 3.
                if (change.AddedLength == 1 && change.Offset + 1 == text.Length && change.RemovedLength == 0 && text[change.Offset] == '\"')
                {
                    text = text.Insert(change.Offset, "\"");
                    textBox.Text = text;
                    textBox.Select(change.Offset + 1, 0);
                }
                else if (change.AddedLength == 1 && text.Length > change.Offset + 1 && text[change.Offset] == '\"' && text[change.Offset + 1] == '\"' && change.RemovedLength == 0)
                {
                    text = text.Remove(change.Offset, 1);
                    textBox.Text = text;
                    textBox.Select(change.Offset + 1, 0);
                }
            }

            return text;
        }
    }

    internal sealed class CategoryIconConverter : ValueConverter
    {
        protected override object Convert(object value, object parameter)
        {
            // custom logic
            if (value is ItemViewModel item)
            {
                // Only category "001" items that have a domain try the rich icon; all other items
                // fall back to their category image.
                if (item.CategoryUuid == "001" && item.NakedDomain?.Length > 0)
                {
                    // retrieve rich icon
                    var imageSource = The.RichIcons.GetImage(item.NakedDomain);
                    if (imageSource != null) return imageSource;
                }

                value = item.CategoryUuid;
            }

            // standard conversion
            return $"/TalroNix.OnePassword.Desktop;component/Assets/icon-category-{value}-{parameter}.scale-200.png";
        }
    }

    internal abstract class DataTemplateSelectorBase : DataTemplateSelector
    {
        protected abstract DataTemplate Select(object item);

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // The container is ignored; subclasses choose a template from the item alone.
            return Select(item);
        }
    }
}
