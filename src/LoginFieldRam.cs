/*
 * Holds one login field's name, value, type and designation, filled from JSON when json is not
 * null.
 */
using Newtonsoft.Json.Linq;
using TalroNix.OnePassword.Jsons;

namespace TalroNix.OnePassword
{
    public sealed class LoginFieldRam
    {
        public string Name;
        public string Value;
        public string Type;
        public string Designation;

        /// <summary>
        /// These are exact, case-sensitive matches, and a null Designation makes both flags false.
        /// </summary>
        public bool IsUserName => Designation == "username";
        public bool IsPassword => Designation == "password";

        public LoginFieldRam()
        {
        }

        public LoginFieldRam(JObject json)
        {
            if (json != null) this.Load(json);
        }
    }
}
