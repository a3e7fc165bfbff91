/*
 * A collapsible heading that owns a list of child parts. Setting IsVisible copies the same value
 * to each child that implements IVisible, then notifies both IsVisible and the derived Glyph. The
 * group starts collapsed because _IsVisible defaults to false.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
namespace TalroNix.OnePassword {
  internal sealed class GroupPart : Part {
    public string Title { get; }

    public ObservableCollection<Part> Parts { get; } = new ObservableCollection<Part>();

    private static readonly PropertyChangedEventArgs _GlyphChangedEventArgs = new PropertyChangedEventArgs("Glyph");

    /// <summary>
    /// Glyph has no backing field and is recomputed on every read, so the IsVisible setter must
    /// raise its change event.
    /// </summary>
    public string Glyph { get => IsVisible ? "▴" : "▾";}

    private static readonly PropertyChangedEventArgs _IsVisibleChangedEventArgs = new PropertyChangedEventArgs("IsVisible");

    private bool _IsVisible;

    public bool IsVisible { 
      get => _IsVisible;
      set {
        if (_IsVisible != value) {
          _IsVisible = value;
          // Only children present at the moment of the toggle are updated; parts added later keep
          // their own visibility.
          foreach (var visible in Parts.OfType<IVisible>()) {
            visible.IsVisible = value;
          }
          OnPropertyChanged(_IsVisibleChangedEventArgs);
          OnPropertyChanged(_GlyphChangedEventArgs);
        }
      }
    }

    public GroupPart(string title) {
      Title = title;
      AccessibleValueName = "group";
    }
  }
}
