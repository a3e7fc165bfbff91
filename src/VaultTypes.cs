namespace TalroNix.OnePassword
{
    /// <summary>
    /// One- or two-character vault type codes compared as strings; the two archive codes start with
    /// '#' and are marked obsolete, so new code should not depend on them.
    /// </summary>
    internal static class VaultTypes
    {
        /// <summary>
        /// v4 non-everyone vault
        /// </summary>
        public const string Personal = "P";

        /// <summary>
        /// v4 everyone vault
        /// </summary>
        public const string Everyone = "E";

        /// <summary>
        /// template vault (only in v3 and v4 imported toolkit vaults)
        /// </summary>
        public const string Template = "T";

        /// <summary>
        /// user vault (v3)
        /// </summary>
        public const string UserCreated = "U";

        /// <summary>
        /// local vault (v4)
        /// </summary>
        public const string Local = "L";

        /// <summary>
        /// oldschool archive vault
        /// </summary>
        [System.Obsolete("remove in OP7")]
        public const string Opv = "#opv";

        /// <summary>
        /// oldschool archive vault
        /// </summary>
        [System.Obsolete("remove in OP7")]
        public const string Akc = "#akc";
    }
}
