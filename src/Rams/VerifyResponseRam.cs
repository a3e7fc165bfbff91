/*
 * Verify response values: notifier URL, account and user UUIDs, and the server verify hash.
 */
namespace TalroNix.OnePassword.Rams
{
    public sealed class VerifyResponseRam
    {
        public string NotifierUrl;
        public string AccountUuid;
        public string UserUuid;
        public byte[] ServerVerifyHash;
    }
}
