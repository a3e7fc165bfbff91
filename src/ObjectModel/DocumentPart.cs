/*
 * A document attachment part that works in one of two modes chosen by constructor: an upload mode
 * holding a DocumentUploadModel to fill, or a download mode holding DocumentModel metadata and a
 * download callback. FileName, Status and IsEnabled raise property-changed notifications only when
 * the value actually changes. UploadFileAsync reads a file off the calling thread into the upload
 * model and reports the outcome through Status.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalroNix.OnePassword.Framework;
using TalroNix.OnePassword.Framework.Normalization;
using TalroNix.OnePassword.Core.CacheDatabase;

namespace TalroNix.OnePassword.ObjectModel
{
    public class DocumentPart : Part
    {
        private readonly JObject DetailsJson;
        private readonly DocumentUploadModel DocumentUploadModel;

        private String _FileName;
        public String FileName
        {
            get
            {
                return _FileName;
            }
            set
            {
                // Equal values raise no notification; Status and IsEnabled follow the same
                // pattern.
                if (_FileName != value)
                {
                    _FileName = value;
                    OnPropertyChanged(_FileNameChangedEventArgs);
                }
            }
        } private static readonly System.ComponentModel.PropertyChangedEventArgs _FileNameChangedEventArgs = new System.ComponentModel.PropertyChangedEventArgs("FileName");

        private String _Status;
        public String Status
        {
            get
            {
                return _Status;
            }
            set
            {
                if (_Status != value)
                {
                    _Status = value;
                    OnPropertyChanged(_StatusChangedEventArgs);
                }
            }
        } private static readonly System.ComponentModel.PropertyChangedEventArgs _StatusChangedEventArgs = new System.ComponentModel.PropertyChangedEventArgs("Status");


        private Boolean _IsEnabled = true;
        public Boolean IsEnabled
        {
            get
            {
                return _IsEnabled;
            }
            set
            {
                if (_IsEnabled != value)
                {
                    _IsEnabled = value;
                    OnPropertyChanged(_IsEnabledChangedEventArgs);
                }
            }
        } private static readonly System.ComponentModel.PropertyChangedEventArgs _IsEnabledChangedEventArgs = new System.ComponentModel.PropertyChangedEventArgs("IsEnabled");


        public DocumentModel DocumentModel { get; }

        public Func<String, Task<FileRow>> DownloadAsync { get; }


        /// <summary>
        /// Upload mode: DocumentModel and DownloadAsync stay null, and the display text prompts for
        /// a file.
        /// </summary>
        public DocumentPart(JObject detailsJson, DocumentUploadModel documentUploadModel)
        {
            DetailsJson = detailsJson ?? throw new ArgumentNullException(nameof(detailsJson));
            DocumentUploadModel = documentUploadModel ?? throw new ArgumentNullException(nameof(documentUploadModel));
            FileName = "Drag file to upload";
            Status = "or click here";
        }

        /// <summary>
        /// Download mode: DetailsJson and the upload model stay null, and the displayed name comes
        /// from the document metadata.
        /// </summary>
        public DocumentPart(DocumentModel documentModel, Func<String, Task<FileRow>> downloadAsync)
        {
            DocumentModel = documentModel ?? throw new ArgumentNullException(nameof(documentModel));
            DownloadAsync = downloadAsync ?? throw new ArgumentNullException(nameof(downloadAsync));
            FileName = documentModel.FileName;
            Status = "click to download";
        }

        public async Task UploadFileAsync(String fileName)
        {
            // IsEnabled doubles as a busy flag: a call made while a read is in progress, or with a
            // blank name, returns without doing anything.
            if (!IsEnabled ||
                String.IsNullOrWhiteSpace(fileName))
            {
                return;
            }
            IsEnabled = false;
            try
            {
                // Names are set before reading, so after a failed read the part still shows the
                // new name while Data is null.
                DocumentUploadModel.FileName = Path.GetFileName(fileName);
                FileName = Path.GetFileName(fileName);

                var data = await Task.Run(() =>
                {
                    try
                    {
                        // Runs on the thread pool; access-denied and I/O errors become a null
                        // result, while any other exception propagates after finally re-enables
                        // the part.
                        return File.ReadAllBytes(fileName);
                    }
                    catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException)
                    {
                        return null;
                    }
                });
                DocumentUploadModel.Data = data;

                Status = (DocumentUploadModel.Data != null) ? "ready to upload on save" : "failed to read";
            }
            finally
            {
                IsEnabled = true;
            }
        }
    }
}
