/*
 * Describes a process for display. Name and id are read live from the process, while file name and
 * publisher are fixed at construction. The version is read from the file on each access. The icon
 * is loaded on the UI thread after construction and announced through PropertyChanged.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.ComponentModel;

namespace TalroNix.OnePassword
{
	sealed class ProcessInformation : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		private readonly Process Process;

		private byte[] _IconBytes;

		public string ProcessName
		{
			get
			{
				try
				{
					string processName = Process?.ProcessName;
					// The broker host's name is replaced by a fixed display name. If reading the
					// name throws because the process is gone, null is returned.
					return (processName == "RuntimeBroker") ? "Microsoft Edge" : processName;
				}
				catch (InvalidOperationException)
				{
					return null;
				}
			}
		}

		public int ProcessId
		{
			get
			{
				try
				{
					// A null process and a failed read both give 0.
					return Process?.Id ?? 0;
				}
				catch (InvalidOperationException)
				{
					return 0;
				}
			}
		}

		public string FileName { get; }

		public string Publisher { get; }

		public byte[] IconBytes
		{
			get
			{
				return _IconBytes;
			}

			private set
			{
				// Compares references, so only a different array raises the change event.
				if (_IconBytes == value)
				{
					return;
				}

				_IconBytes = value;
				OnPropertyChanged(_IconBytesChangedEventArgs);
			}
		}

		public string Version
		{
			get
			{
				try
				{
					// Read from the file on each get; an IO or access error is logged and gives
					// "n/a".
					FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(FileName);
					return versionInfo.FileVersion;
				}
				catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
				{
					The.Console.Error($"Failed to determine version of [{FileName}]\n{exception}");
					return "n/a";
				}
			}
		}

		public ProcessInformation(Process process, string fileName, string publisher)
		{
			Process = process;
			FileName = fileName;
			Publisher = publisher;

			// IconBytes stays null until this runs, so consumers should watch PropertyChanged
			// rather than read it once.
			The.AppHost.RunOnUIThread(() =>
			{
				IconBytes = LoadWpfIcon(fileName);
			});
		}

		public System.Drawing.Icon LoadWinFormsIcon() => LoadWinFormsIcon(FileName);

		private static System.Drawing.Icon LoadWinFormsIcon(string fileName)
		{
			try
			{
				return System.Drawing.Icon.ExtractAssociatedIcon(fileName);
			}
			catch (Exception exception)
			{
				The.Console.Warning($"Failed to retrieve an icon from {fileName}, note that network paths aren't supported.\n{exception}");
				return null;
			}
		}

		private static byte[] LoadWpfIcon(string fileName)
		{
			try
			{
				using (System.Drawing.Icon icon = LoadWinFormsIcon(fileName))
				{
					if (icon != null)
					{
						// The icon is scaled to 64 by 64 and encoded as PNG. A missing icon or any
						// failure gives null.
						BitmapSource bitmapSource = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, new Int32Rect(0, 0, icon.Size.Width, icon.Size.Height), BitmapSizeOptions.FromWidthAndHeight(64, 64));

						PngBitmapEncoder encoder = new PngBitmapEncoder();
						encoder.Frames.Add(BitmapFrame.Create(bitmapSource));

						using (MemoryStream iconStream = new MemoryStream())
						{
							encoder.Save(iconStream);

							return iconStream.ToArray();
						}
					}
				}
			}
			catch (Exception exception)
			{
				The.Console.Warning($"Failed to retrieve an icon from {fileName}, note that network paths aren't supported.\n{exception}");
			}

			return null;
		}

		private void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			PropertyChanged?.Invoke(this, e);
		}

		private static readonly PropertyChangedEventArgs _IconBytesChangedEventArgs = new PropertyChangedEventArgs(nameof(IconBytes));
	}
}
