/*
 * An ICommand that can be given an object to act on.
 */
using System.Windows.Input;

namespace TalroNix.OnePassword.ObjectModel {
	public interface ICommandOnObject: ICommand {
		void SetObject( object value);
	}
}
