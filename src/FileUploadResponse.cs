/*
 * Immutable pair of a file id and a JSON signing key, both set once in the constructor.
 */
using Newtonsoft.Json.Linq;

namespace TalroNix.OnePassword
{
    internal sealed class FileUploadResponse
    {
        public string FileId { get; }
        public JObject SigningKey { get; }

        public FileUploadResponse(string fileId, JObject signingKey)
        {
            FileId = fileId;
            SigningKey = signingKey;
        }
    }
}
