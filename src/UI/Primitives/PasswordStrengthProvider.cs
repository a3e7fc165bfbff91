using System;
using System.Windows.Media;

namespace TalroNix.OnePassword.UI.Primitives
{
  public sealed class PasswordStrength {
    public Double Quality { get; }
    public String Text { get; }
    public Color Color { get; }

    public PasswordStrength(Double quality, String text, Color color) {
      Quality = quality;
      Text = text;
      Color = color;
    }
  }

  public class PasswordStrengthProvider {
    /// <summary>
    /// Quality ranges from 0 to 100; Text and Color are both derived from it.
    /// </summary>
    public PasswordStrength Estimate(String password) {
      var strength = MeasurePasswordStrength(password);
      return new PasswordStrength(strength, PasswordStrengthDescription(strength), CalculatePasswordStrengthColor(strength));
    }

    Double MeasurePasswordStrength(String password) {
      if (String.IsNullOrEmpty(password)) {
        return 0;
      }

      // Whitespace-only passwords score 0, the same as empty ones.
      if (String.IsNullOrWhiteSpace(password)) {
        return 0;
      }

      // A password found in the common list scores 1, which rates as "Terrible", whatever its
      // length.
      if (The.CommonPasswords.IsCommon(password)) {
        return 1;
      }

      // Example: "abc123" has length 6, so 14 * 2 = 28; it uses two sets for +6, giving 34
      // ("Weak").
      var strength = EntropyForPasswordLength(password.Length) * 2;

      // Essentially we get a +6 bonus for each character set (upper case, lower case, digits, etc.) represented in the password.

      var sets = new [] {
        "abcdefghijklmnopqrstuvwxyz",
        "ABCDEFGHIJKLMNOPQRSTUVWXYZ",
        "0123456789",
        " ",
        ".?!,;:-\"'()",
        "`~@#$%^&*[]{}+=_|\\/<>"
      };

      var sum = 0;
      foreach (var set in sets) {
        if (ContainsCharacterFromSet(password, set.ToCharArray())) sum++;
      }

      // One set is free, so a single set adds nothing. A password with no characters from any set
      // loses 6.
      strength += (sum - 1) * 6;

      return Math.Min(100, Math.Round(strength));
    }

    String PasswordStrengthDescription(Double passwordStrength) {
      // Bands: 0–20 Terrible, 21–35 Weak, 36–60 Good, 61–90 Excellent, above 90 Fantastic.
      if (passwordStrength <= 20) return "Terrible";
      if (passwordStrength <= 35) return "Weak";
      if (passwordStrength <= 60) return "Good";
      if (passwordStrength <= 90) return "Excellent";
      return "Fantastic";
    }

    /// <summary>
    /// Blends from (218,82,90) at 0 to (82,218,126) at 100. Green reaches its end at 50, red only
    /// moves above 50, and blue changes linearly across the full range.
    /// </summary>
    Color CalculatePasswordStrengthColor(Double passwordStrength) {
      passwordStrength = Math.Max(0.0, Math.Min(100.0, passwordStrength));

      var redPart = new [] {218 /* Red */, 82  /* Gren */, 90  /* Blue */ };
      var bluePart = new [] { 82 /* Red */, 218 /* Gren */, 126 /* Blue */ };

      var resultPart = new [] {
        redPart[0] + Math.Ceiling((Math.Max(0, passwordStrength - 50) / 50.0) * (bluePart[0] - redPart[0])),
        redPart[1] + Math.Ceiling((Math.Min( 50, passwordStrength) / 50.0) * (bluePart[1] - redPart[1])),
        redPart[2] + Math.Ceiling((          passwordStrength / 100.0 ) *  (bluePart[2] - redPart[2])),
      };

      return Color.FromArgb(255 /* Alpha */, (Byte)resultPart[0], (Byte)resultPart[1], (Byte)resultPart[2]);
    }

    Double EntropyForPasswordLength(Int32 length) {
      var base_entropy = new [] {
        0  , // 0 chars – 0 bits of entropy
        4  , // 1 chars – 4 bits of entropy
        6  , // 2 chars – 6 bits of entropy
        8  , // 3 chars – 8 bits of entropy
        10 , // 4 chars – 10 bits of entropy
        12 , // 5 chars – 12 bits of entropy
        14 , // 6 chars – 14 bits of entropy
        16 , // 7 chars – 16 bits of entropy
        18 , // 8 chars – 18 bits of entropy
        20 , // 9 chars – 20 bits of entropy
        21 , // 10 chars – 21 bits of entropy
      };

      var entropy = (Double)0;

      // Example: length 25 gives 5 * 1.0 + 10 * 1.5 + 21 = 41. Capping length at 10 keeps the
      // table index in range.
      if (length > 20) {
        entropy += (length - 20) * 1.0;
        length   = 20;
      }

      if (length > 10) {
        entropy   += (length - 10) * 1.5;
        length     =  10;
      }

      entropy += base_entropy[length];

      return entropy;
    }

    Boolean ContainsCharacterFromSet(String text, Char[] set) {
      return text?.IndexOfAny(set) >= 0;
    }
  }
}
