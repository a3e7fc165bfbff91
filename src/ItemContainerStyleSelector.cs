/*
 * Chooses a container style for each item: ItemStyle for ScreenItem, GroupStyle for ImItemGroup,
 * and the base StyleSelector's result for anything else.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace TalroNix.OnePassword
{
    internal sealed class ItemContainerStyleSelector : StyleSelector
    {
        public Style ItemStyle { get; set; }
        public Style GroupStyle { get; set; }

        public override Style SelectStyle(object item, DependencyObject container)
        {
            if (item is ScreenItem)
                return ItemStyle;

            if (item is ImItemGroup)
                return GroupStyle;

            // The base StyleSelector returns null, which leaves the container's default style.
            return base.SelectStyle(item, container);
        }
    }
}
