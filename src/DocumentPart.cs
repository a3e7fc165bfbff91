/*
 * Represents an attachment row in one of two modes: upload mode, built from details JSON and an
 * upload model, and download mode, built from an existing document model and a download delegate.
 * Each observable property raises PropertyChanged only when the new value compares unequal with
 * !=, reusing a cached event-args instance. In upload mode, UploadFileAsync reads the chosen file
 * on a worker thread, stores its name and bytes on the upload model, and reports the result
 * through Status. IsEnabled blocks a second upload while a read is in progress.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
namespace TalroNix.OnePassword {
  internal sealed class DocumentPart : Part {

    private readonly JObject DetailsJson;

    private static readonly PropertyChangedEventArgs _PreviewChangedEventArgs = new PropertyChangedEventArgs("Preview");

    /// <summary>
    /// For arrays, != compares references, so assigning a different array with identical contents
    /// still raises the notification.
    /// </summary>
    private byte[] _Preview;

    public byte[] Preview {
      get { return _Preview; }
      set {
        if (_Preview != value) {
          _Preview = value;
          OnPropertyChanged(_PreviewChangedEventArgs);
        }
      }
    }

    private static readonly PropertyChangedEventArgs _FileNameChangedEventArgs = new PropertyChangedEventArgs("FileName");

    private string _FileName;

    public string FileName {
      get { return _FileName; }
      set {
        if (_FileName != value) {
          _FileName = value;
          OnPropertyChanged(_FileNameChangedEventArgs);
        }
      }
    }

    private static readonly PropertyChangedEventArgs _StatusChangedEventArgs = new PropertyChangedEventArgs("Status");

    private string _Status;

    public string Status {
      get { return _Status; }
      set {
        if (_Status != value) {
          _Status = value;
          OnPropertyChanged(_StatusChangedEventArgs);
        }
      }
    }

    private static readonly PropertyChangedEventArgs _IsEnabledChangedEventArgs = new PropertyChangedEventArgs("IsEnabled");

    /// <summary>
    /// Starts true so the first UploadFileAsync call can proceed; the method sets it to false for
    /// the duration of the read.
    /// </summary>
    private bool _IsEnabled = true;

    public bool IsEnabled {
      get { return _IsEnabled; }
      set {
        if (_IsEnabled != value) {
          _IsEnabled = value;
          OnPropertyChanged(_IsEnabledChangedEventArgs);
        }
      }
    }

    /// <summary>
    /// Only the download constructor assigns this and DownloadAsync, so both stay null in upload
    /// mode.
    /// </summary>
    public DocumentModel DocumentModel { get; }

    public Func<string, Task<byte[]>> DownloadAsync { get; }

    /// <summary>
    /// Only the upload constructor assigns this field; UploadFileAsync uses it without a null
    /// check, so that method requires an upload-mode instance.
    /// </summary>
    private readonly DocumentUploadModel DocumentUploadModel;

    public DocumentPart(JObject detailsJson, DocumentUploadModel documentUploadModel) {
      AccessibleLabelName = "document upload";
      AccessibleValueName = "document";
      DetailsJson = detailsJson ?? throw new ArgumentNullException("detailsJson");
      DocumentUploadModel = documentUploadModel ?? throw new ArgumentNullException("documentUploadModel");
      FileName = "Drag file to upload";
      Status = "or click here";
    }

    public DocumentPart(DocumentModel documentModel, Func<string, Task<byte[]>> downloadAsync) {
      AccessibleLabelName = "document download";
      AccessibleValueName = "document";
      DocumentModel = documentModel ?? throw new ArgumentNullException("documentModel");
      DownloadAsync = downloadAsync ?? throw new ArgumentNullException("downloadAsync");
      FileName = documentModel.FileName;
      Status = "click to download";
    }

    /// <summary>
    /// Does nothing while an earlier call is still running, or when fileName is null, empty or
    /// whitespace. Path.GetFileName drops the directory, so "C:\docs\a.pdf" becomes "a.pdf" on both
    /// the model and the display.
    /// </summary>
    public async Task UploadFileAsync(string fileName) {
      if (IsEnabled && !string.IsNullOrWhiteSpace(fileName)) {
        IsEnabled = false;
        try {
          DocumentUploadModel.FileName = Path.GetFileName(fileName);
          FileName = Path.GetFileName(fileName);
          // Task.Run keeps the blocking read off the caller's thread. Access-denied and IO errors
          // become null content instead of an exception; any other exception surfaces at the
          // await.
          var content = await Task.Run(() => {
            try {
              return File.ReadAllBytes(fileName);
            } catch (Exception e) when(e is UnauthorizedAccessException || e is IOException) {
              return null;
            }
          });
          // On a failed read, Data becomes null, and the next line reports that as "failed to
          // read".
          DocumentUploadModel.Data = content;
          Status = DocumentUploadModel.Data != null ? "ready to upload on save" : "failed to read";
        } finally {
          IsEnabled = true;
        }
      }
    }


  }
}
