/*
 * A tagged action that runs asynchronously.
 */
using System.Threading.Tasks;

namespace TalroNix.OnePassword.ObjectModel {
	public interface IAct {
		string Tag { get; }
		Task RunAsync();
	}
}
