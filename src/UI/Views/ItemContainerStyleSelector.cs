/*
 * Picks a container style by view model type: an ItemViewModel gets ItemStyle and an
 * ItemGroupViewModel gets GroupStyle.
 */
using TalroNix.OnePassword.Core.LocalDatabase;
using TalroNix.OnePassword.ObjectModel;
using TalroNix.OnePassword.UI.ViewModels;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TalroNix.OnePassword.UI.Views
{
    internal sealed class ItemContainerStyleSelector : System.Windows.Controls.StyleSelector
	{
		public System.Windows.Style ItemStyle { get; set; }

		public System.Windows.Style GroupStyle { get; set; }

		public override System.Windows.Style SelectStyle(object item, System.Windows.DependencyObject container)
		{
			if (item is ItemViewModel)
			{
				return ItemStyle;
			}
			if (item is ItemGroupViewModel)
			{
				return GroupStyle;
			}
			// Any other item falls back to the base selector's style.
			return base.SelectStyle(item, container);
		}
	}
}
