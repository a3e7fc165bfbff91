/*
 * Holds two small WPF helpers: a template selector base that lets subclasses pick a template from
 * the item alone, ignoring the container, and a converter that indents a margin by nesting level.
 */
using System.Windows;
using System.Windows.Controls;

namespace TalroNix.OnePassword
{
    internal abstract class DataTemplateSelectorBase : DataTemplateSelector
    {
        protected abstract DataTemplate Select(object item);

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
            => Select(item);
    }

    internal sealed class LevelToThicknessConverter : ValueConverter
    {
        public Thickness DefaultImageThickness { get; set; }

        protected override object Convert(object value, object parameter)
        {
            if (value is int level && level > 0)
            {
                var thickness = DefaultImageThickness;

                // Thickness is a struct, so this edits a local copy and leaves
                // DefaultImageThickness as it was; level 2 on a left of 4 gives 44.
                thickness.Left += level * 20;

                return thickness;
            }

            return DefaultImageThickness;
        }
    }
}
