/*
 * A named browser connection that sends text messages, raises Received for incoming ones, exposes
 * the peer process and can be closed.
 */
using System;
using TalroNix.OnePassword.ObjectModel;
using Newtonsoft.Json.Linq;
using static System.String;

namespace TalroNix.OnePassword.Browsers {
	public interface IBrowserConnection {
		string Name { get; }
		event Action<string> Received;
		IProcessInformation ProcessInformation { get; }

		void Send(string message);
		void Close();
	}
}
