namespace TalroNix.OnePassword
{
    /// <summary>
    /// Single-character state codes compared as strings; the two recovery states use digits rather
    /// than letters, so a check for a letter code does not match them.
    /// </summary>
    internal static class UserStates
    {
        /// <summary>
        /// This user has registered, but their email has not been verified.
        /// </summary>
        public const string UserStateRegistered = "R";

        /// <summary>
        /// This user has registered and their email has been verified.
        /// </summary>
        public const string UserStateVerified = "V";

        /// <summary>
        /// This user has been issued a code and must complete verification. Used in user
        /// activation flows.
        /// </summary>
        public const string UserStatePendingActivation = "P";

        /// <summary>
        /// This user was administratively activated.
        /// </summary>
        public const string UserStateActive = "A";

        /// <summary>
        /// This user was administratively suspended.
        /// </summary>
        public const string UserStateSuspended = "S";

        /// <summary>
        /// This account is deleted.
        /// </summary>
        public const string UserStateDeleted = "D";

        /// <summary>
        /// The user has started an admin-assisted account recovery. Used in user recovery flows.
        /// </summary>
        public const string UserStateRecoveryStarted = "1";

        /// <summary>
        /// The user has accepted a request for information to verify identity when no other account
        /// recovery method is available.
        /// </summary>
        public const string UserStateRecoveryAccepted = "2";
    }
}
