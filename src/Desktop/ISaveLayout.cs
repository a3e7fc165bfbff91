/*
 * Single-method contract for types that can save their layout.
 */
using TalroNix.OnePassword.ObjectModel;

namespace TalroNix.OnePassword.Desktop {
	public interface ISaveLayout {
		void SaveLayout();
	}
}
