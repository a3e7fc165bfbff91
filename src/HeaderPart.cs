/*
 * The title row of an item editor. Title reads and writes "title" directly in the supplied
 * overview JSON, so edits land in the caller's object. The row also derives favorite availability
 * from vault permissions and trash state, and builds the category icon path. UploadIcon records
 * the file name and bytes on the optional upload model and updates the bound image; null content
 * clears the icon and replaces ItemWithIcon with a fresh ScreenItem.
 */
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
namespace TalroNix.OnePassword {
  internal sealed class HeaderPart : Part {
    private readonly JObject OverviewJson;

    private static readonly PropertyChangedEventArgs _TitleChangedEventArgs = new PropertyChangedEventArgs("Title");

    public string Title {
      get => Json.GetString(OverviewJson, "title", null);
      set {
        if (Title != value) {
          // A null value is stored as an empty string.
          OverviewJson["title"] = value ?? "";
          OnPropertyChanged(_TitleChangedEventArgs);
        }
      }
    }

    public ScreenCategory Category { get; }

    public ScreenItem Item { get; }

    private static readonly PropertyChangedEventArgs _ItemWithIconChangedEventArgs = new PropertyChangedEventArgs("ItemWithIcon");

    private ScreenItem _ItemWithIcon;

    /// <summary>
    /// Raises the notification on every assignment, even of the same item, so the view always
    /// refreshes.
    /// </summary>
    public ScreenItem ItemWithIcon {
      get => _ItemWithIcon;
      set {
        _ItemWithIcon = value;
        OnPropertyChanged(_ItemWithIconChangedEventArgs);
      }

    }

    private static readonly PropertyChangedEventArgs _UpdatedImageBytesChangedEventArgs = new PropertyChangedEventArgs("UpdatedImageBytes");

    private object _UpdatedImageBytes;

    /// <summary>
    /// With nothing stored, the getter returns the WPF sentinel DependencyProperty.UnsetValue, so a
    /// binding treats the value as absent and uses its fallback.
    /// </summary>
    public object UpdatedImageBytes {
      get {
        return _UpdatedImageBytes ?? DependencyProperty.UnsetValue;
      }
      set {
        _UpdatedImageBytes = value;
        OnPropertyChanged(_UpdatedImageBytesChangedEventArgs);
      }
    }

    public DocumentUploadModel CustomIconUploadModel { get; }

    public HeaderPart(JObject overviewJson, ScreenItem item, DocumentUploadModel customIconUploadModel) {
      // item must be non-null. It is dereferenced here, along with its Vault and Account, before
      // any argument check runs.
      AccessibleValueName = $"title for account {item.Vault.Account.Title} and vault {item.Vault.Title}";
      OverviewJson = overviewJson ?? throw new ArgumentNullException("overviewJson");
      Category = item.Category;
      Item = item;
      _ItemWithIcon = Item;
      // May be null; UploadIcon then does nothing.
      CustomIconUploadModel = customIconUploadModel;
    }

    public bool IsFavoriteEnabled { get => Item.Vault.Permissions.CanUpdateItem; }

    public bool IsFavoriteVisible { get => !Item.IsTrashed; }

    /// <summary>
    /// A null Category yields just "category-" as the icon name. The pack prefix resolves the path
    /// inside the application's resources.
    /// </summary>
    public string CategoryImagePath { get => "pack://application:,,," + The.AppHost.DetailIconName("category-" + Category?.CategoryUuid); }

    public void UploadIcon(string fileName, byte[] content) {
      if (CustomIconUploadModel != null) {
        CustomIconUploadModel.FileName = Path.GetFileName(fileName);
        // When clearing the icon, the model receives an empty array rather than null, while
        // UpdatedImageBytes receives null, so its getter falls back to UnsetValue.
        CustomIconUploadModel.Data = content ?? new byte[0];
        UpdatedImageBytes = content;
        if (content == null) {
          // Item itself stays unchanged; only the instance used for icon display is swapped for
          // one built from Item's workspace.
          ItemWithIcon = new ScreenItem(Item.GetWorkspace());
        }
      }
    }
  }
}
