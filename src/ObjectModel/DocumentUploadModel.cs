/*
 * Holds the name and raw bytes of a file chosen for upload.
 */
using System;

namespace TalroNix.OnePassword.ObjectModel
{
    public sealed class DocumentUploadModel
    {
        public String FileName { get; set; }

        public Byte[] Data { get; set; }


        public DocumentUploadModel()
        {
        }
    }
}
