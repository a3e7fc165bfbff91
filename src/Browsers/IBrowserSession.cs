using System;
using System.Runtime.Remoting.Messaging;
using System.Windows;
using TalroNix.Components.Log;
using TalroNix.OnePassword.ObjectModel;
using TalroNix.OnePassword.ObjectModel.Agents;
using TalroNix.OnePassword.ObjectModel.Login;
using TalroNix.OnePassword.Rams;
using TalroNix.OnePassword.UI;
using Newtonsoft.Json.Linq;
using static System.Int64;
using static System.String;
using static TalroNix.OnePassword.Desktop.Ipc;
using static TalroNix.OnePassword.Desktop.WindowsMessages;
using static TalroNix.OnePassword.Rams.SessionClose.Reasons;

namespace TalroNix.OnePassword.Browsers {
	/// <summary>
	/// Exposes the browser API and extension id. AutoFill and ShowLoginsByDefault are settable,
	/// while Api and ExtId are read-only.
	/// </summary>
	public interface IBrowserSession {
		BrowserApi Api { get; }
		bool AutoFill { get; set; }
		string ExtId { get; }
		bool ShowLoginsByDefault { get; set; }
		void SendGetActiveUrl();
	}
}
