/*
 * Maps bound values of many types to a Visibility, with optional inversion.
 */
using System;
using System.Windows;

namespace TalroNix.OnePassword.UI.Primitives
{
  internal sealed class VisibilityConverter : ValueConverter {
    protected override Object Convert(Object value, Object parameter) {
      // Tests run in order. A Visibility passes through, while null, false, zero and empty text
      // collapse; any other value, checked via ToString, is visible. For example, 0 collapses but
      // "0" shows.
      var result
        = value is Visibility visibility          ? visibility
        : value == null                           ? Visibility.Collapsed
        : value is Boolean boolean                ? (boolean ? Visibility.Visible : Visibility.Collapsed)
        : value is Nullable<Boolean>              ? (((Boolean?)value) == true ? Visibility.Visible : Visibility.Collapsed)
        : value is Int32 intValue                 ? (intValue != 0 ? Visibility.Visible : Visibility.Collapsed)
        : String.IsNullOrEmpty(value as String ?? value?.ToString()?? "") ? Visibility.Collapsed : Visibility.Visible;
      ;

      // Only the exact string "invert" flips the result, compared case-sensitively.
      if ("invert".Equals(parameter)) {
        result = result == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
      }

      return result;
    }
  }
}
