/*
 * Holds an image's raw bytes and an id, and decodes them into a WPF BitmapImage only when
 * ImageSource is read. The decoded bitmap is cached through a weak reference, so it can be
 * collected and is then rebuilt on the next read.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using ImageSource = System.Windows.Media.ImageSource;

namespace TalroNix.OnePassword
{
	[DebuggerDisplay("{DebuggerDisplay}")]
	sealed class ImImage
	{
		public static readonly ImImage Empty = new ImImage(null, null);
		static readonly BitmapImage NullImage = new BitmapImage();
		readonly WeakReference<ImageSource> WeakImageSource = new WeakReference<ImageSource>(null);
		public byte[] Content { get; }
		public string ImageUuid { get; }

		/// <summary>
		/// Emptiness depends only on ImageUuid; an instance with an id but null Content is not
		/// empty, yet it yields no ImageSource.
		/// </summary>
		public bool IsEmpty => ImageUuid is null;

		public ImageSource ImageSource
		{
			get
			{
				if (Content is null)
				{
					return null;
				}

				if (WeakImageSource.TryGetTarget(out var imageSource))
				{
					// NullImage marks bytes that failed to decode, so a bad image isn't decoded
					// again while the marker is held, and it is reported as null.
					return imageSource == NullImage ? null : imageSource;
				}
				else
				{
					var bitmap = new BitmapImage();
					var stream = new MemoryStream(Content);

					bitmap.BeginInit();
					bitmap.StreamSource = stream;

					try
					{
						bitmap.EndInit();
					}
					catch (Exception exception) when (exception is NotSupportedException || exception is InvalidOperationException)
					{
						WeakImageSource.SetTarget(NullImage);
						return null;
					}

					WeakImageSource.SetTarget(bitmap);
					return bitmap;
				}
			}
		}

		public ImImage(string imageUuid, byte[] content)
		{
			ImageUuid = imageUuid;
			Content = content;
		}

		string DebuggerDisplay => $"{ImageUuid}, {Content.Length:n0} bytes";
	}
}
