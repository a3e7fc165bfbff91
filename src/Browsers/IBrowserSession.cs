/*
 * A session with a browser extension: its API, extension id, auto-fill and logins-by-default
 * switches, and a way to send a request for the active URL.
 */
using System;
using System.Windows;
using TalroNix.OnePassword.ObjectModel;
using TalroNix.OnePassword.Rams;
using TalroNix.OnePassword.UI;
using Newtonsoft.Json.Linq;
using static System.Int64;
using static System.String;

namespace TalroNix.OnePassword.Browsers {
	internal interface IBrowserSession {
		BrowserApi Api { get; }
		bool AutoFill { get; set; }
		string ExtId { get; }
		bool ShowLoginsByDefault { get; set; }
		void SendGetActiveUrl();
	}
}
