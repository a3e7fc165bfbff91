/*
 * Loosely checks an email: it needs three or more characters and an '@' that is neither first nor
 * last, and returns error text, otherwise null.
 */
using System;
using System.Linq;

namespace TalroNix.OnePassword.UI.Primitives
{
  public static class Validations {
    public static String Email(String email) {
      if (String.IsNullOrWhiteSpace(email) || email.Length < 3 || !email.Substring(1, email.Length - 2).Contains('@')) {
        return "Invalid email address";
      }

      return null;
    }
  }
}
