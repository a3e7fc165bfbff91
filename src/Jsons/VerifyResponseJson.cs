/*
 * Fills a VerifyResponseRam from a verify response object; only reading is defined here.
 */
namespace TalroNix.OnePassword.Jsons
{
    using System;
    using Newtonsoft.Json.Linq;
    using OnePassword;
    using OnePassword.Framework;
    using OnePassword.Rams;

    public static class VerifyResponseJson
    {
        public static VerifyResponseRam Load(this VerifyResponseRam ram, JObject json)
        {
            // Checked first, so a null ram fails with the argument named before any key is read.
            if (ram == null)
                throw new ArgumentNullException(nameof(ram));

            ram.NotifierUrl = json.GetString("notifier");
            ram.AccountUuid = json.GetString("accountUuid");
            ram.UserUuid = json.GetString("userUuid");
            // The hash arrives as base64url text and is stored as the decoded bytes.
            ram.ServerVerifyHash = json.GetString("serverVerifyHash").ToBytesFromBase64UrlEncoded();

            return ram;
        }
    }
}
