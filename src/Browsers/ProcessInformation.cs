/*
 * Wraps a process together with its executable path and publisher, and exposes the file's
 * associated icon as PNG bytes. The constructor stores its inputs and passes icon loading to
 * The.AppHost.RunOnUIThread. The IconBytes setter raises PropertyChanged when the icon arrives, so
 * bound views can refresh. If icon extraction fails, a warning is logged and null is returned
 * instead of throwing.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using TalroNix.OnePassword.ObjectModel;
using Microsoft.Extensions.Logging;
using Icon = System.Drawing.Icon;

namespace TalroNix.OnePassword.Browsers
{
    public sealed class ProcessInformation : INotifyPropertyChanged, IProcessInformation
    {
		#region Fields.

	    private readonly Process Process;

        #endregion

        #region Properties.

        public string ProcessName => Process?.ProcessName;

		/// <summary>
		/// Yields 0 when no process was supplied, so callers never see a null id.
		/// </summary>
		public int ProcessId => Process?.Id ?? 0;

	    public string FileName { get; }

        public string Publisher { get; }

        private byte[] _IconBytes;
        public byte[] IconBytes
        {
            get { return _IconBytes; }
            private set
            {
                // This is a reference comparison, so a new array with identical contents still
                // raises PropertyChanged.
                if (_IconBytes != value)
                {
                    _IconBytes = value;
                    OnPropertyChanged(_IconBytesChangedEventArgs);
                }
            }
        }

        #endregion

        #region Events.

	    public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// One shared instance is reused for every IconBytes notification instead of allocating per
        /// change.
        /// </summary>
        private static readonly PropertyChangedEventArgs _IconBytesChangedEventArgs = new PropertyChangedEventArgs(nameof(IconBytes));

        #endregion

        #region Construction.

        public ProcessInformation(Process process, string fileName, string publisher)
        {
	        Process = process;
            FileName = fileName;
            Publisher = publisher;

            // The loaded icon reaches listeners through the IconBytes setter and its
            // PropertyChanged event, not through the constructor's return.
            The.AppHost.RunOnUIThread(() =>
            {
                IconBytes = LoadWpfIcon(fileName);
            });
        }
        #endregion

        #region Methods.

        public Icon LoadWinFormsIcon() => LoadWinFormsIcon(FileName);

        private static Icon LoadWinFormsIcon(string fileName)
        {
            try
            {
                return Icon.ExtractAssociatedIcon(fileName);
            }
            catch (System.Exception e)
            {
                // Failures are only logged here, so both the public overload and LoadWpfIcon see
                // null rather than an exception.
                Logger.LogWarning(EventIds.WinFormsIconLoadFailed, e,
                    "Failed to retrieve an icon from {fileName}, note that network paths aren't supported!", fileName);
            }
            return null;
        }

        private static byte[] LoadWpfIcon(string fileName)
        {
            try
            {
                // The using block disposes the extracted WinForms icon once its pixels have been
                // copied into the bitmap source.
                using (var icon = LoadWinFormsIcon(fileName))
                {
                    if (icon != null)
                    {
                        // The source rectangle covers the whole icon, and the output is scaled to
                        // 64 by 64 pixels whatever the icon's native size.
                        var iconSource = Imaging.CreateBitmapSourceFromHIcon(
                            icon.Handle,
                            new System.Windows.Int32Rect(0, 0, icon.Size.Width, icon.Size.Height),
                            BitmapSizeOptions.FromWidthAndHeight(64, 64));

                        var pngBitmapEncoder = new PngBitmapEncoder();
                        pngBitmapEncoder.Frames.Add(BitmapFrame.Create(iconSource));
                        using (var s = new MemoryStream())
                        {
                            pngBitmapEncoder.Save(s);
                            // ToArray copies the encoded PNG out before the stream is disposed.
                            return s.ToArray();
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                Logger.LogWarning(EventIds.WpfIconLoadFailed, e,
                    "Failed to retrieve an icon from {fileName}, note that network paths aren't supported!", fileName);
            }
            // Reached when the icon is null or conversion threw, so IconBytes stays null.
            return null;
        }

        private void OnPropertyChanged(PropertyChangedEventArgs e) => PropertyChanged?.Invoke(this, e);

        #endregion

        #region Logging.

        private static readonly ILogger Logger = The.LoggerFactory.CreateLogger<ProcessInformation>();

        private static class EventIds
        {
            public const int Unknown = 0;
            public const int WinFormsIconLoadFailed = 1;
            public const int WpfIconLoadFailed = 2;
        }

        #endregion
    }
}
