/*
 * One earlier password shown in a history list, held in memory rather than in JSON. The label
 * cannot be edited, CanGenerate reports true, and the clipboard value exposes the password only
 * when revealing is allowed. It implements IVisible so a GroupPart can show or hide it; it starts
 * visible.
 */
using System.ComponentModel;
namespace TalroNix.OnePassword {
  internal sealed class PasswordHistoryPart : Part, IPassword, IHaveValueForClipboard, IVisible {
    public bool CanEditLabel { get => false; }

    public string Title { get; }

    public bool CanReveal { get; }

    public bool CanGenerate { get => true; }

    private static readonly PropertyChangedEventArgs _IsRevealedChangedEventArgs = new PropertyChangedEventArgs("IsRevealed");

    private bool _IsRevealed;

    public bool IsRevealed {
      get { return _IsRevealed; }
      set {
        if (_IsRevealed != value) {
          _IsRevealed = value;
          OnPropertyChanged(_IsRevealedChangedEventArgs);
        }
      }
    }

    private static readonly PropertyChangedEventArgs _PasswordChangedEventArgs = new PropertyChangedEventArgs("Password");

    /// <summary>
    /// A plain auto-property: assigning it raises no PropertyChanged and keeps whatever is given,
    /// including null.
    /// </summary>
    public string Password { get; set; }

    public PasswordHistoryPart(string title, string password, bool canReveal) {
      Title = title;
      AccessibleValueName = "password history";
      Password = password;
      CanReveal = canReveal;
    }

    /// <summary>
    /// Returns null when revealing is not allowed, so this property does not expose a hidden
    /// history entry.
    /// </summary>
    public string ValueForClipboard => CanReveal ? Password : null;

    private static readonly PropertyChangedEventArgs _IsVisibleChangedEventArgs = new PropertyChangedEventArgs("IsVisible");


    private bool _IsVisible = true;

    public bool IsVisible {
      get => _IsVisible;
      set {
        if (_IsVisible != value) {
          _IsVisible = value;
          OnPropertyChanged(_IsVisibleChangedEventArgs);
        }
      }
    }

  }
}
