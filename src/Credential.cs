namespace TalroNix.OnePassword
{
    /// <summary>
    /// A user name and password for a target, as the Windows credential store keeps them.
    /// </summary>
    public sealed class Credential
    {
        public CredentialType CredentialType { get; }
        public string Target { get; }
        public string UserName { get; }
        public string Password { get; }

        public Credential(CredentialType credentialType, string target, string username, string password)
        {
            CredentialType = credentialType;
            Target = target;
            UserName = username;
            Password = password;
        }
    }
}
