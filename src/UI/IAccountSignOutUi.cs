/*
 * Asks the user asynchronously to confirm a sign-out and returns the answer.
 */
using System.Threading.Tasks;

namespace TalroNix.OnePassword.UI {
	internal interface IAccountSignOutUi {
		Task<bool> ConfirmSignOutAsync(AccountSignOutUiModel uiModel);
	}
}
