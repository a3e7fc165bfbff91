namespace TalroNix.OnePassword
{
    /// <summary>
    ///     Scopes for the onepassword() API.
    /// </summary>
    public enum Scopes
    {
        /// <summary>
        ///     Scope which extensions will use to get general information and perform general actions on the
        ///     desktop application, on behalf of the user.  Exposed in the onepassword() object by default.
        /// </summary>
        Default = 0,

        /// <summary>
        ///     System scope, for actions that can be performed regardless of the user's state.  Exposed in the
        ///     onepassword() object when Scopes.Always is passed to onepassword()'s include() method.
        /// </summary>
        Always = 1,

        /// <summary>
        ///     BasicAuth scope, for actions related to login requests to HTTP servers.
        ///     Exposed in the onepassword() object when Scopes.Basic is passed to onepassword()'s include() method.
        /// </summary>
        BasicAuth = 2,

        /// <summary>
        ///     UnavailableScope, for versions of the desktop application that do not support a given scope.
        /// </summary>
        Never = 3
    }
}
