/*
 * Edits an address field whose country combo box lists countries sorted by display name, built
 * once by a static constructor. When the combo box loads, it gets that list and a handler on its
 * inner editable text box. Each text change then reruns the selection handler, and so does the
 * load itself. That handler shows the placeholder named CountryPlaceholder only while the box text
 * is blank. The two style properties let a host restyle the text box and combo box parts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace TalroNix.OnePassword
{
	public partial class AddressFieldEditControl : UserControl
	{
		public static readonly DependencyProperty TextBoxStyleProperty = DependencyProperty.Register(nameof(TextBoxStyle), typeof(Style), typeof(AddressFieldEditControl));
		public static readonly DependencyProperty ComboBoxStyleProperty = DependencyProperty.Register(nameof(ComboBoxStyle), typeof(Style), typeof(AddressFieldEditControl));

		public Style TextBoxStyle
		{
			get => (Style)GetValue(TextBoxStyleProperty);
			set => SetValue(TextBoxStyleProperty, value);
		}

		public Style ComboBoxStyle
		{
			get => (Style)GetValue(ComboBoxStyleProperty);
			set => SetValue(ComboBoxStyleProperty, value);
		}

		public AddressFieldEditControl()
		{
			InitializeComponent();
		}

		private void CountryComboBox_Loaded(object sender, RoutedEventArgs e)
		{
			var comboBox = (ComboBox)sender;

			comboBox.ItemsSource = CountryInfo.Countries;

			// Reuses the selection handler with empty added and removed lists, since that handler
			// reads only the sender's Text.
			void updatePlaceholder() => CountryComboBox_SelectionChanged(comboBox, new SelectionChangedEventArgs(Selector.SelectionChangedEvent, new object[0], new object[0]));

			// The template part is looked up on Loaded, once the template is applied; if the
			// template has no part of this name, the cast yields null and the next line throws.
			var comboBoxTextBox = (TextBox)comboBox.Template.FindName("PART_EditableTextBox", comboBox);
			comboBoxTextBox.TextChanged += (_, __) => updatePlaceholder();
			// Sets the placeholder for the initial text before any typing happens.
			updatePlaceholder();
		}

		private void CountryComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var selectionBox = (ComboBox)sender;

			// The name is resolved through the combo box's direct parent, so the combo box must
			// sit in an element from which CountryPlaceholder can be found.
			var placeholder = (UIElement)((FrameworkElement)selectionBox.Parent).FindName("CountryPlaceholder");
			placeholder.Visibility = string.IsNullOrWhiteSpace(selectionBox.Text) ? Visibility.Visible : Visibility.Collapsed;
		}

		private sealed class CountryInfo
		{
			public static CountryInfo[] Countries;

			public string TwoLetterCode { get; }

			public string Name { get; }

			static CountryInfo()
			{
				var countries = new List<CountryInfo>();
				// A code RegionInfo accepts gives its lowercased two-letter ISO name and its
				// display name. A code it rejects with ArgumentException is kept as given for the
				// code, and its lowercased form becomes the name.
				foreach (var countryCode in AgileResources.CountryCodes)
				{
					try
					{
						var region = new RegionInfo(countryCode);
						countries.Add(new CountryInfo(region.TwoLetterISORegionName.ToLowerInvariant(), region.DisplayName));
					}
					catch (ArgumentException)
					{
						countries.Add(new CountryInfo(countryCode, countryCode.ToLowerInvariant()));
					}
				}
				// OrderBy uses the default string comparer, so fallback entries sort among the
				// display names by their lowercased codes.
				Countries = countries.OrderBy(country => country.Name).ToArray();
			}

			private CountryInfo(string twoLetterCode, string name)
			{
				TwoLetterCode = twoLetterCode;
				Name = name;
			}
		}
	}
}
