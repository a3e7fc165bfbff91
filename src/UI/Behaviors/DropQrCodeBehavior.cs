/*
 * Lets a WPF element accept a dropped PNG given as a base64 data URI string, reads a barcode from
 * the decoded image and opens the team sign-in with what it finds. The constructor hooks the
 * handler. The handler then strips the URI prefix, decodes the image, scans it and checks the
 * resulting URL's scheme and first two path parts before passing server, email and key on.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows;
using TalroNix.OnePassword.Framework;
using Microsoft.Extensions.Logging;

namespace TalroNix.OnePassword.UI.Behaviors
{
	public sealed class DropQrCodeBehavior
	{
		/// <summary>
		/// The dropped string must start with this prefix; it is cut off before the rest is
		/// base64-decoded.
		/// </summary>
		const string Base64Png = "data:image/png;base64,";

		static readonly ILogger Logger = The.LoggerFactory.CreateLogger<DropQrCodeBehavior>();

		public DropQrCodeBehavior(FrameworkElement element)
		{
			if (element == null) throw new ArgumentNullException(nameof(element));
			element.AllowDrop = true;

			// PreviewDrop tunnels, so this handler sees the data before child elements handle the
			// Drop.
			element.PreviewDrop += (sender, e) => Element_PreviewDrop(e);
		}

		void Element_PreviewDrop(DragEventArgs e)
		{
			if (!(e.Data.GetData(typeof(string).FullName) is string url) ||
				!url.StartsWith(Base64Png))
			{
				Logger.LogWarning("No image dropped.");
				return;
			}

			url = url.Substring(Base64Png.Length);
			Bitmap image;
			try
			{
				// The bitmap is copied out of a stream that is disposed right after.
				using (var ms = new MemoryStream(url.ToBytesFromBase64()))
				using (var decoded = Bitmap.FromStream(ms))
				{
					image = new Bitmap(decoded);
				}

				if (image == null)
				{
					Logger.LogWarning("No bitmap image dropped.");
					return;
				}
			}
			catch (ArgumentException ex)
			{
				// Image.FromStream throws ArgumentException for data that is not a valid image;
				// the drop is then left unhandled.
				Logger.LogError(ex, "error handling Drop event");
				return;
			}

			var barCodeValue = new BarCodeReader().CaptureAndAnalyzeBarCode(image);
			// Returning here leaves Handled false, so other handlers may still process the drop.
			if (barCodeValue == null) return;              // No message.

			// Once a barcode is read, the sign-in view is always shown, either prefilled or with
			// an error.
			e.Handled = true;
			var parsedUrl = new ParsedUrl(barCodeValue);

			// Only a URL with scheme "onepassword" and path "team-account/add" counts as account
			// data.
			if (parsedUrl.Scheme != "onepassword" ||
			    parsedUrl.GetPart(0) != "team-account" ||
			    parsedUrl.GetPart(1) != "add")
			{
				The.AppHost.ShowTeamSignIn(errorMessage: "No account information found.");
			}
			else
			{
				The.AppHost.ShowTeamSignIn(serverInput: parsedUrl.GetValue("server"),
				                           emailInput: parsedUrl.GetValue("email"),
				                           accountKey: parsedUrl.GetValue("key"));
			}
		}
	}
}
