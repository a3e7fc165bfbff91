/*
 * Session-level UI actions: open Maxi with an optional MaxiContext, show team sign-in prefilled
 * with optional values, and show the log.
 */
using TalroNix.OnePassword.ObjectModel;

namespace TalroNix.OnePassword {
	interface IUserSession {
		void OpenMaxi( MaxiContext maxiContext= null );
		void ShowTeamSignIn( string domain= null, string email= null, string secretKey= null, string password= null, string error= null );
        void ShowLog();
    }
}
