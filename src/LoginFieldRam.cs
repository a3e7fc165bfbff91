using Newtonsoft.Json.Linq;
using TalroNix.OnePassword.Jsons;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// One login field of item details; its JSON form is that of LoginFieldJson.
    /// </summary>
    public sealed class LoginFieldRam
    {
        public string Name;
        public string Value;
        public string Type;
        public string Designation;

        public bool IsUserName => Designation == "username";
        public bool IsPassword => Designation == "password";

        public LoginFieldRam()
        {
        }

        public LoginFieldRam(JObject json)
        {
            if (json != null) this.Load(json);
        }

        public JObject Save(JObject json = null) => LoginFieldJson.Save(this, json);
    }
}
