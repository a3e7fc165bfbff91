/*
 * Describes log upkeep: cleanup, listing log file paths, and flushing with or without waiting.
 */
using System.Collections.Generic;

namespace TalroNix.OnePassword
{
	interface IConsoleLogs
	{
		void CleanupLogs();
		IEnumerable<string> GetLogPaths();

		void Flush();
		void FlushAndWait();
	}
}
