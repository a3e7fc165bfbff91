namespace TalroNix.OnePassword.Rams
{
    /// <summary>
    /// A previous password value and when it was retired.
    /// </summary>
    public sealed class PasswordHistoryRam
    {
        public string Value;
        public long RetiredAt;
    }
}
