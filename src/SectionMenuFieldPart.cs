/*
 * Backs a menu-type section field whose selected code is stored in the field JSON's "v" entry. The
 * constructor fills the choice list from the workspace category's menu items for this section and
 * field. It adds the current code as an extra choice when no item matches it. DisplayValue maps
 * the stored code to its title, and the clipboard copies that title.
 */
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
	internal sealed class SectionMenuFieldPart : SectionFieldPart, IHaveValueForClipboard
	{
		public string Selected
		{
			get { return Json.GetString(FieldJson, "v", null); }
			set
			{
				// Null is stored as an empty string, so clearing a selection still leaves a "v"
				// key. All three notices are raised because DisplayValue and ValueForClipboard are
				// both computed from Selected.
				if (Selected != value)
				{
					if (value != null)
					{
						FieldJson["v"] = value;
					}
					else
					{
						FieldJson["v"] = "";
					}
					OnPropertyChanged(_SelectedChangedEventArgs);
					OnPropertyChanged(_DisplayValueChangedEventArgs);
					OnPropertyChanged(_ValueForClipboardChangedEventArgs);
				}
			}
		}
		private static readonly PropertyChangedEventArgs _SelectedChangedEventArgs = new PropertyChangedEventArgs("Selected");

		public string DisplayValue
		{
			get
			{
				var selected = Selected;
				return Choices.FirstOrDefault(x => x.Code == selected)?.Title ?? selected; // Legacy support for non-existent Code
			}
		}
		private static readonly PropertyChangedEventArgs _DisplayValueChangedEventArgs = new PropertyChangedEventArgs("DisplayValue");
		private static readonly PropertyChangedEventArgs _ValueForClipboardChangedEventArgs = new PropertyChangedEventArgs("ValueForClipboard");

		public IEnumerable<CodeTitle> Choices => _Choices;
		private readonly List<CodeTitle> _Choices = new List<CodeTitle>();

		public SectionMenuFieldPart(SectionPart sectionPart, JObject fieldJson, ScreenCategory category) : base(sectionPart, fieldJson)
		{
			var workspaceCategory = category?.GetWorkspace();
			if (workspaceCategory != null)
			{
				// This JSONPath query picks the entry whose set equals this section's name, then
				// the field whose name equals this field's "n". It returns that field's menuitems
				// token.
				var menuItemsJson = workspaceCategory.Contents?.SelectToken($"$.[?(@.set=='{SectionPart.SectionJson["name"]}')].fields[?(@.name=='{FieldJson["n"]}')].menuitems");
				if (menuItemsJson != null)
				{
					// Null and whitespace items are skipped. Each kept item's text becomes its
					// code, and its title is the localized "menu.<n>.<code>" string, or the code
					// itself when that lookup gives null.
					_Choices.AddRange(menuItemsJson.Select(item => new { itemJson = item, itemValue = item?.ToString() }).Where(a => !string.IsNullOrWhiteSpace(a.itemValue)).Select(a => new CodeTitle(a.itemValue, workspaceCategory.LocalizeFieldTitle($"menu.{fieldJson["n"]}.{a.itemValue}") ?? a.itemValue)));
				}
			}

			// Backward compatability for fields with custom selection that doesn't exist in the workspace
			var code = Selected;
			// Example: the stored "v" is "custom" and the menu holds only "a" and "b", so the
			// choice ("custom", "custom") is inserted at the top.
			if (_Choices.All(x => x.Code != code))
			{
				_Choices.Insert(0, new CodeTitle(code, code));
			}
		}

		public override bool CanChangeType => false;

		public string ValueForClipboard => DisplayValue;
	}
}
