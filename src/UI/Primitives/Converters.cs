/*
 * Value converters for item display: vault titles, readable names for punctuation characters,
 * per-character password colouring, and boolean negation. Each overrides Convert from the
 * ValueConverter base, and BoolConverter also overrides ConvertBack. PasswordCharColorConverter
 * turns a string into an array of PasswordChar records, which carry position and brushes so the
 * password can be rendered character by character.
 */
using System;
using System.Windows;
using System.Windows.Media;

using TalroNix.OnePassword.Core.LocalDatabase;
using TalroNix.OnePassword.ObjectModel;

namespace TalroNix.OnePassword.UI.Primitives
{
  internal sealed class AccountTitleConverter : ValueConverter {
    protected override Object Convert(Object value, Object parameter) {
      if (value is VaultData vault) {
        // The "account-only" parameter yields just the owning account's title, looked up by its
        // id. Any other parameter gives the vault title combined with its account.
        switch (parameter as String) {
          case "account-only": {
            return The.AccountManager[vault.Account.Id].Data?.Title;
          }

          default: {
            return vault.GetTitleWithAccount();
          }
        }
      }

      return null;
    }
  }

  internal sealed class CharNameConverter : ValueConverter {
    protected override Object Convert(Object value, Object parameter) {
      // Non-string values and unlisted strings pass through unchanged.
      switch (value as String) {
        case "-": return "Hyphen";
        case " ": return "Space";
        case ".": return "Period";
        case ",": return "Comma";
        case "_": return "Underscore";
        default: return value;
      }
    }
  }

  public class PasswordChar {
    public Int32 Index { get; }
    public Char Value { get; }
    public Brush Foreground { get; }
    public Brush Background { get; }

    public PasswordChar(Int32 index, Char value, Brush foreground, Brush background) {
      Index = index;
      Value = value;
      Foreground = foreground;
      Background = background;
    }
  }

  internal sealed class PasswordCharColorConverter : ValueConverter {
    public Brush DigitBrush { get; set; }
    public Brush LetterBrush { get; set; }
    public Brush DefaultBrush { get; set; }
    public Brush OddBackgroundBrush { get; set; }
    public Brush EvenBackgroundBrush { get; set; }

    protected override Object Convert(Object value, Object parameter) {
      var password = value as String;
      if (password == null) {
        return null;
      }
      else if (password == "••••••••••") {
        var placeholder = new PasswordChar [password.Length];
        for (var index = 0; index < password.Length; index ++) {
          // Index is 1-based. Backgrounds alternate, so the first character (index 0) gets
          // EvenBackgroundBrush.
          placeholder[index] = new PasswordChar(index + 1, password[index], LetterBrush, index % 2 == 0 ? EvenBackgroundBrush : OddBackgroundBrush);
        }

        return placeholder;
      }
      else {
        var chars = new PasswordChar [password.Length];

        for (var index = 0; index < password.Length; index ++) {
          // Digits are checked before letters, and anything else, such as spaces and symbols, uses
          // DefaultBrush.
          var foreground =
            Char.IsDigit(password[index])
              ? DigitBrush
              : Char.IsLetter(password[index])
                ? LetterBrush
                : DefaultBrush
          ;

          chars[index] = new PasswordChar(index + 1, password[index], foreground, index % 2 == 0 ? EvenBackgroundBrush : OddBackgroundBrush);
        }

        return chars;
      }
    }
  }

  internal sealed class BoolConverter : ValueConverter {

    protected override Object Convert(Object value, Object parameter) {
      // Non-boolean input counts as false, so with "inverse" it becomes true.
      var result = value is Boolean boolValue && boolValue;

      if ("inverse".Equals(parameter as String, StringComparison.OrdinalIgnoreCase)) {
        result = !result;
      }

      return result;
    }

    /// <summary>
    /// Uses the same mapping as Convert, because negation undoes itself and a two-way binding
    /// round-trips.
    /// </summary>
    protected override Object ConvertBack(Object value, Object parameter) {
      var result = value is Boolean boolValue && boolValue;

      if ("inverse".Equals(parameter as String, StringComparison.OrdinalIgnoreCase)) {
        result = !result;
      }

      return result;
    }
  }
}
