/*
 * Returns an error message unless the address is non-blank, at least three characters long, and
 * has an '@' that is neither its first nor its last character; otherwise returns null.
 */
using System.Linq;

namespace TalroNix.OnePassword
{
    public static class Validations
    {
        public static string Email(string email)
        {
            if (!(!string.IsNullOrWhiteSpace(email) &&
                  email.Length >= 3 &&
                  email.Substring(1, email.Length - 2).Contains('@')))
            {
                return "Invalid email address";
            }

            return null;
        }
    }
}
