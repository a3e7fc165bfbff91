namespace TalroNix.OnePassword
{
    /// <summary>
    /// The values DatabaseThread compares vaults with: the Server of the local account, whose
    /// vaults hold no server copy, and the content version a vault starts from.
    /// </summary>
    static class ContentVersions
    {
        public const string Server = "local";
        public const long Start = 0;
    }
}
