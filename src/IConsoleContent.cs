/*
 * Extends the console writer with an observable list of lines that can be cleared.
 */
using System.Collections.ObjectModel;

namespace TalroNix.OnePassword
{
	interface IConsoleContent : IConsoleWriter
	{
		ObservableCollection<ConsoleLine> Lines { get; }

		void Clear();
	}
}
