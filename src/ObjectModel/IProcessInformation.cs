/*
 * Describes a process: id, name, executable file name, publisher and icon bytes.
 */
using System;
using static System.String;

namespace TalroNix.OnePassword.ObjectModel {
	public interface IProcessInformation {
		string FileName { get; }
		byte[] IconBytes { get; }
		int ProcessId { get; }
		string ProcessName { get; }
		string Publisher { get; }
	}
}
