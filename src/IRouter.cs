/*
 * Navigates to a URL, optionally creating a window when none exists.
 */
using System.Threading.Tasks;

namespace TalroNix.OnePassword {
    public interface IRouter {
        Task SetDestinationAsync(string url, bool createWindowIfNotExists= false);
	}
}
