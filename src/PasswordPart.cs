/*
 * The main password field of an item, stored under "password" in the detail JSON. The getter turns
 * a missing value into "", and the setter stores "" for null. Reveal permission is fixed at
 * construction. ValueForClipboard follows Password only when revealing is allowed, which is why
 * the setter raises both notifications.
 */
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
namespace TalroNix.OnePassword {
  internal sealed class PasswordPart : Part, IPassword, IHaveValueForClipboard {
    private readonly JObject DetailJson;

    public string Title => "password";

    public bool CanEditLabel { get => false; }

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

    private static readonly PropertyChangedEventArgs _ValueForClipboardChangedEventArgs = new PropertyChangedEventArgs("ValueForClipboard");

    public string Password {
      // Whenever Json.GetString yields null, ?? converts it to "", so bindings always see a
      // string.
      get => Json.GetString(DetailJson, "password", null) ?? "";
      set {
        // Because the getter returns "" rather than null, setting null while "" is stored still
        // passes this check, rewrites "" and notifies.
        if (Password != value) {
          DetailJson["password"] = value ?? "";
          OnPropertyChanged(_PasswordChangedEventArgs);
          OnPropertyChanged(_ValueForClipboardChangedEventArgs);
        }
      }
    }

    public string ValueForClipboard => CanReveal ? Password : null;

    public PasswordPart(JObject detailJson, bool canReveal) {
      // Title is constant, so both accessible names are "password".
      AccessibleLabelName = Title;
      AccessibleValueName = Title;
      DetailJson = detailJson ?? throw new ArgumentNullException("detailJson");
      CanReveal = canReveal;
    }


  }
}
