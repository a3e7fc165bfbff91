// Stand-in for the outside library "TalroNix.Duo.Rest", which no package registry here serves.
// Only the members that the program calls (WorkspaceAccount, TeamSession, MfaDuoWindow), as the
// pre-authentication answer of the second-factor service gives them: a result and the user's
// devices with what each can do.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace TalroNix.Duo.Rest
{
    public sealed class DuoPreAuth
    {
        /// <summary>
        /// "auth" (a device must confirm), "allow", "enroll" or "deny".
        /// </summary>
        [JsonProperty("result")]
        public string Result { get; set; }

        [JsonProperty("devices")]
        public List<DuoDevice> Devices { get; set; } = new List<DuoDevice>();
    }

    public sealed class DuoDevice
    {
        [JsonProperty("device")]
        public string Device { get; set; }

        [JsonProperty("display_name")]
        public string DisplayName { get; set; }

        [JsonProperty("capabilities")]
        public List<string> Capabilities { get; set; } = new List<string>();

        public bool CanPush => Capabilities?.Contains("push") == true;

        public bool CanPhone => Capabilities?.Contains("phone") == true;
    }
}
