/*
 * Describes a named connection that sends string messages, raises Received for incoming ones, and
 * can be closed.
 */
using System;

namespace TalroNix.OnePassword
{
	internal interface IBrowserConnection
	{
		string Name { get; }
		ProcessInformation ProcessInformation { get; }

		event Action<string> Received;
		void Send(string message);
		void Close();
	}
}
