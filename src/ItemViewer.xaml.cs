/*
 * Code-behind for a view of one item whose DataContext is an ItemViewModel. Most handlers first
 * check that DataContext, or the clicked element's own DataContext, for the expected part type,
 * and do nothing when it does not match. The view reveals or conceals every revealable password
 * part at once and remembers which it did. Edit, favorite, restore and go-to-reference actions are
 * passed on to the item or to App.Current.Workspace.Screen, and Ctrl+C, Ctrl+R and Ctrl+L go to
 * application-level handlers. Links are turned into absolute URIs before opening, and icons and
 * documents are saved to files chosen in a save dialog.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Button = System.Windows.Controls.Button;
using MenuItem = System.Windows.Controls.MenuItem;

namespace TalroNix.OnePassword
{
  /// <summary>
  /// Interaction logic for ItemViewer.xaml
  /// </summary>
  internal sealed partial class ItemViewer : IRevealAll
  {
    /// <summary>
    /// Set by RevealAll and ConcealAll even when the DataContext is not an ItemViewModel and no
    /// part was changed.
    /// </summary>
    public bool IsRevealingAll { get; private set; }

    public ItemViewer() => InitializeComponent();

    #region IRevealAll implementation

    public void RevealAll()
    {
      if (DataContext is ItemViewModel model)
      {
        // Only parts whose CanReveal is true are changed; other password parts keep their current
        // state.
        foreach (var item in model.Parts.OfType<IPassword>().Where(x => x.CanReveal))
        {
          item.IsRevealed = true;
        }
      }

      IsRevealingAll = true;
    }

    public void ConcealAll()
    {
      if (DataContext is ItemViewModel model)
      {
        foreach (var item in model.Parts.OfType<IPassword>().Where(x => x.CanReveal))
        {
          item.IsRevealed = false;
        }
      }

      IsRevealingAll = false;
    }

    #endregion

    public void Edit()
    {
      if (DataContext is ItemViewModel model)
      {
        model.Item.Edit();
      }
    }

    private void EditButton_Click(object sender, RoutedEventArgs e)
    {
      // Marked handled before editing so the click does not bubble up to parent elements.
      e.Handled = true;

      Edit();
    }

    private void This_KeyDown(object sender, KeyEventArgs e)
    {
      switch (e.Key)
      {
        // Modifiers are compared with ==, so Ctrl+Shift+C and similar combinations do not match.
        // Unmatched keys are left unhandled.
        case Key.C when Keyboard.Modifiers == ModifierKeys.Control:
          App.Current.CopyButton_Click(e.OriginalSource, e);
          break;
        case Key.R when Keyboard.Modifiers == ModifierKeys.Control:
          App.Current.RevealButton_Click(e.OriginalSource, e);
          break;
        case Key.L when Keyboard.Modifiers == ModifierKeys.Control:
          App.Current.LargeTypeButton_Click(e.OriginalSource, e);
          break;
      }
    }

    private async void Hyperlink_ClickAsync(object sender, RoutedEventArgs e)
    {
      e.Handled = true;

      if (sender is Hyperlink hyperlink)
      {
        string value = null;
        string extraParams = null;
        var defaultScheme = "https://";

        // Email fields default to the mailto: scheme, and URL parts also supply ExtraParams. Any
        // other DataContext leaves value null, so the method returns below.
        switch (hyperlink.DataContext)
        {
          case SectionEmailFieldPart part:
            value = part.Text;
            defaultScheme = "mailto:";
            break;
          case UrlPart part:
            value = part.Url;
            extraParams = part.ExtraParams;
            break;
          case SectionUrlFieldPart part:
            value = part.Text;
            break;
        }

        if (string.IsNullOrWhiteSpace(value))
        {
          return;
        }

        if (!string.IsNullOrWhiteSpace(extraParams))
        {
          // Example: "site/a" with "x=1" becomes "site/a?x=1", and "site/a?p=2" becomes
          // "site/a?p=2&x=1".
          value = value + (!value.Contains("?") ? "?" : "&") + extraParams;
        }

        // A value without a scheme usually fails as absolute, so the default scheme is prepended
        // and parsing is tried again. If both attempts fail, uri stays null and nothing is opened.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
          Uri.TryCreate(defaultScheme + value, UriKind.Absolute, out uri);
        }

        if (uri != null)
        {
          await The.AppHost.OpenUriAsync(uri);
        }
      }
    }

    private void This_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      // The viewer is reused for the next item, which may be restored in its turn.
      RestoreButton.IsEnabled = true;
      if (DataContext is ItemViewModel model)
      {
        model.BuildUi(true);
      }
    }

    private void RestoreButton_Click(object sender, RoutedEventArgs e)
    {
      // Disabled at once so a second click cannot request another restore for the same item.
      RestoreButton.IsEnabled = false;

      App.Current.Workspace.Screen.RestoreTrashedItem();
    }

    private void FavoriteButton_Click(object sender, RoutedEventArgs e)
    {
      if (DataContext is ItemViewModel model)
      {
        // Toggles the flag by passing the negation of the current value for a one-item array.
        App.Current.Workspace.Screen.SetFavorite(!model.Item.IsFavorite, new[] { model.Item });
      }
    }

    private void ReferenceHyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
      e.Handled = true;

      if (sender is Hyperlink {DataContext: SectionReferenceFieldPart part})
      {
        App.Current.Workspace.Screen.GotoItem(part.RelatedItem);
      }
    }

    private void SaveIconToFile_Click(object sender, RoutedEventArgs e)
    {
      if (sender is MenuItem {DataContext: HeaderPart part})
      {
        var bytes = part.Item.ItemImage.GetContent();
        // Continues only when content exists and is non-empty.
        if (bytes?.Length is not null and > 0)
        {
          var dlg = new SaveFileDialog();

          using (var stream = new MemoryStream(bytes))
          {
            try
            {
              // The decoder is used only to pick a file extension. FileExtensions is a
              // comma-separated list and its first entry is used. An unrecognised format throws
              // NotSupportedException and gets ".unknown" instead. The original bytes are written
              // unchanged.
              var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.None);
              dlg.FileName = $"icon for item {part.Item.ItemId}{decoder.CodecInfo.FileExtensions.Split(',').FirstOrDefault() ?? decoder.CodecInfo.FileExtensions}";
              dlg.Filter = "Image files|*.gif;*.png;*.jpg";
            }
            catch (NotSupportedException)
            {
              dlg.FileName = $"icon for item {part.Item.ItemId}.unknown";
            }
          }

          var result = dlg.ShowDialog();
          // ShowDialog returns false or null when cancelled, and only true leads to a write. An
          // IOException is logged, while other exceptions are not caught here.
          if (result.GetValueOrDefault(false))
          {
            try
            {
              File.WriteAllBytes(dlg.FileName, bytes);
            }
            catch (IOException exception)
            {
              The.Console.Warning($"saving image for item {part.Item.ItemId}\n{exception}");
            }
          }
        }
      }
    }

    /// <summary>
    /// Saves the document, downloaded or from the cache and decrypted with its key, to a file the
    /// user picks.
    /// </summary>
    private async void DocumentDownload_ClickAsync(object sender, RoutedEventArgs e)
    {
      // part.IsEnabled stays false while a download runs, so further clicks on the same part are
      // ignored until the finally block.
      if (sender is FrameworkElement {DataContext: DocumentPart part} && part.IsEnabled)
      {
        e.Handled = true;
        var dlg = new SaveFileDialog { FileName = part.DocumentModel.FileName };
        if (dlg.ShowDialog() != true)
        {
          return;
        }

        part.IsEnabled = false;
        part.Status = "downloading";
        try
        {
          var content = await part.DownloadAsync(dlg.FileName);
          var bytes = part.DocumentModel.EncryptionKey?.DecryptToBytes(content, part.DocumentModel.Nonce);
          // A null result comes either from a missing key or from decryption returning null; both
          // are reported as a failed download.
          if (bytes == null)
          {
            part.Status = "download failed";
            return;
          }

          File.WriteAllBytes(dlg.FileName, bytes);
          part.Status = "saved";
        }
        catch (IOException exception)
        {
          The.Console.Warning($"saving document {part.DocumentModel.Id}\n{exception}");
          part.Status = "saving failed";
        }
        finally
        {
          // Runs on success, failure and early return alike, so the part never stays disabled.
          part.IsEnabled = true;
        }
      }
    }

    private void WatchtowerExpander_Loaded(object sender, RoutedEventArgs e)
    {
      if (sender is Expander expander && VisualTreeHelper.GetChildrenCount(expander) > 0 &&
          VisualTreeHelper.GetChild(expander, 0) is Border border)
      {
        // Flattens the corners of the expander's first visual child, but only when that child is a
        // Border.
        border.CornerRadius = new CornerRadius(0);
      }
    }
  }
}
