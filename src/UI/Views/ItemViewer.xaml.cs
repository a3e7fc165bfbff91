/*
 * Displays one item's details and its toolbar. Render takes a view model, sets the restore,
 * favorite and edit buttons from the item's trash state, favorite index and vault permissions,
 * then binds the details as DataContext. That binding fires This_DataContextChanged, which builds
 * the item UI. Reveal and conceal act on the password parts of whatever is currently bound. Clicks
 * and shortcuts are handed to the view model or to app-level handlers, and hyperlinks are turned
 * into a URI that the app host opens.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using TalroNix.OnePassword.Core;
using TalroNix.OnePassword.Framework;
using TalroNix.OnePassword.ObjectModel;
using TalroNix.OnePassword.UI.ViewModels;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace TalroNix.OnePassword.UI.Views
{
  internal sealed partial class ItemViewer : UserControl, IRevealAll
  {
    private static readonly ILogger Logger = The.LoggerFactory.CreateLogger<ItemViewer>();

    private MaxiViewModel Data;

    public bool IsRevealingAll { get; private set; }

    public ItemViewer()
    {
      this.InitializeComponent();
    }

    public void Render(MaxiViewModel data)
    {
      // Passing the same model again refreshes nothing, so any button disabled by a click stays
      // disabled until a different model is rendered.
      if (this.Data == data) {
        return;
      }

      this.Data = data ?? throw new ArgumentNullException(nameof(data));

      var item     = this.Data.Details?.Item?.Data;
      var isTrash  = item?.IsTrashed ?? false;
      // A missing item counts as not trashed and not favorite, and any non-zero FavoriteIndex
      // counts as favorite.
      var favorite = (item?.FavoriteIndex ?? 0) != 0;

      var permissions = item?.Vault.Data?.Permissions;

      // Missing permissions leave every permission-gated button disabled or hidden.
      this.RestoreButton.IsEnabled            = permissions?.CanMoveToTrash  ?? false;
      this.RestoreButton.Visibility           = isTrash ? Visibility.Visible : Visibility.Collapsed;

      this.FavoriteButton.IsEnabled           = permissions?.CanUpdateItem   ?? false;
      this.FavoriteButton.Visibility          = isTrash ? Visibility.Collapsed : Visibility.Visible;
      this.FavoriteButton.Glyph               = favorite ? "F" : "E";
      this.FavoriteButton.GlyphTextBlock.Foreground = (Brush)this.Resources[favorite ? "FavoriteBrush" : "NotFavoriteBrush"];

      // For items not in the trash, exactly one of the two edit buttons is visible; a null
      // CanUpdateItem shows the disabled one. Both are hidden for trashed items.
      this.EditButton.Visibility              = isTrash ? Visibility.Collapsed : (permissions?.CanUpdateItem == true  ? Visibility.Visible : Visibility.Collapsed);
      this.DisabledEditButton.Visibility      = isTrash ? Visibility.Collapsed : (permissions?.CanUpdateItem != true ? Visibility.Visible : Visibility.Collapsed);

      // If Details is not an ItemDetailViewModel, DataContext becomes null and reveal/conceal
      // change only the flag.
      this.DataContext = this.Data.Details as ObjectModel.ItemDetailViewModel;
    }

    public void RevealAll()
    {
      if (this.DataContext is ObjectModel.ItemDetailViewModel itemDetailsViewModel)
      {
        // Parts whose CanReveal is false are left as they are.
        foreach (IPassword part in itemDetailsViewModel.Parts.OfType<ObjectModel.IPassword>().Where(x => x.CanReveal))
        {
          part.IsRevealed = true;
        }
      }

      this.IsRevealingAll = true;
    }

    public void ConcealAll()
    {
      if (this.DataContext is ObjectModel.ItemDetailViewModel itemDetailsViewModel)
      {
        foreach (IPassword part in itemDetailsViewModel.Parts.OfType<ObjectModel.IPassword>().Where(x => x.CanReveal))
        {
          part.IsRevealed = false;
        }
      }

      this.IsRevealingAll = false;
    }

    public void Edit()
    {
      this.Data.Edit();
    }

    private void EditButton_Click(object sender, RoutedEventArgs e)
    {
      e.Handled = true;
      this.Edit();
    }

    private void This_KeyDown(object sender, KeyEventArgs e)
    {
      switch (e.Key)
      {
        // The guards need Control alone, so Ctrl+Shift+C does not match. OriginalSource is passed
        // so the app handler gets the element that had focus.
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
        string defaultScheme = "https://";

        // Any other DataContext type leaves value null, and the method returns.
        switch (hyperlink.DataContext)
        {
          case ObjectModel.UrlPart urlPart:
              value = urlPart.Url;
              extraParams = urlPart.ExtraParams;
            break;

          case ObjectModel.SectionUrlFieldPart sectionUrlFieldPart:
            value = sectionUrlFieldPart.Text;
            break;

          case ObjectModel.SectionEmailFieldPart sectionEmailFieldPart:
            value = sectionEmailFieldPart.Text;
            defaultScheme = "mailto:";
            break;
        }

        if (value.IsNullOrWhiteSpace()) { return; }

        if (!extraParams.IsNullOrWhiteSpace())
        {
          value = $"{value}{(value.Contains("?") ? "&" : "?")}{extraParams}";
        }

        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri uri))
        {
          Uri.TryCreate($"{defaultScheme}{value}", UriKind.Absolute, out uri);
        }

        if (uri != null)
        {
          await The.AppHost.OpenUriAsync(uri);
        }
      }
    }

    private void This_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      if (this.DataContext is ItemDetailViewModel item)
      {
        // Runs on every new ItemDetailViewModel binding, including the one made by Render.
        item.BuildUi(delayed: true);
      }
    }

    private void RestoreButton_Click(object sender, RoutedEventArgs e)
    {
      // Stays disabled until Render receives a different model.
      this.RestoreButton.IsEnabled = false;
      this.Data.RestoreTrashedItem();
    }

    private void FavoriteButton_Click(object sender, RoutedEventArgs e)
    {
      // Disabled like RestoreButton; it is re-enabled only by a Render with a different model.
      this.FavoriteButton.IsEnabled = false;
      this.Data.ToggleFavorite();
    }
  }
}
