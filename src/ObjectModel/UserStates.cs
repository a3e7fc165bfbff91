namespace TalroNix.OnePassword.ObjectModel {
	public static class UserStates {
		// User registration has started.
		public const string UserStateRegistered = "R";

		// User registration has been successfully submitted.
		public const string UserStateVerified = "V";

		/// <summary>
		/// "P" here also means Pending in AccountStates, so the two code sets overlap.
		/// </summary>
		public const string UserStatePendingActivation = "P";

		// The user may use their account.
		public const string UserStateActive = "A";

		public const string UserStateSuspended = "S";

		// The account is deleted
		public const string UserStateDeleted="D";

		/// <summary>
		/// Recovery states use digits rather than letters, so they never clash with the letter
		/// codes above.
		/// </summary>
		public const string UserStateRecoveryStarted= "1";
		public const string UserStateRecoveryAccepted= "2";
    }
}
