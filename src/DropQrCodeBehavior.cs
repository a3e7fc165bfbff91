/*
 * Makes an element a drop target for QR code images. A dropped PNG data URL is decoded into a
 * bitmap and its barcode is read. If the decoded text is a team-account add link, team sign-in
 * opens prefilled with the link's server, email and key. The drop is marked handled only once a
 * barcode has been read.
 */
using System;
using System.IO;
using System.Windows;

namespace TalroNix.OnePassword
{
    public sealed class DropQrCodeBehavior
    {
        const string PngBase64FileEncodingPrefix = "data:image/png;base64,";

        public DropQrCodeBehavior(FrameworkElement element)
        {
            if (element == null)
                throw new ArgumentNullException(nameof(element));

            element.AllowDrop = true;
            // PreviewDrop tunnels, so this runs before Drop handlers on the element or its
            // children.
            element.PreviewDrop += (sender, e) => Element_PreviewDrop(e);
        }

        void Element_PreviewDrop(DragEventArgs e)
        {
            var potentialImageData = e.Data.GetData(typeof(string).FullName) as string;
            // Only text that starts with the PNG data URL prefix goes on; null or any other text
            // is logged and left unhandled.
            if (potentialImageData?.StartsWith(PngBase64FileEncodingPrefix) != true)
            {
                The.Console.Warning("No image dropped.");
                return;
            }
            potentialImageData = potentialImageData.Substring(PngBase64FileEncodingPrefix.Length);
            System.Drawing.Bitmap bitmap;
            // Image.FromStream raises ArgumentException when the bytes are not a readable image,
            // and that case is logged here.
            try
            {
                // The stream stays open for the image's lifetime, as GDI+ images built from a
                // stream expect.
                var imageStream = new MemoryStream(Base64Extensions.ToBytesFromBase64(potentialImageData));
                bitmap = (System.Drawing.Bitmap)System.Drawing.Image.FromStream(imageStream);
                if (bitmap == null)
                {
                    The.Console.Warning("No bitmap image dropped.");
                    return;
                }
            }
            catch (ArgumentException ex)
            {
                The.Console.Error($"error handling Drop event\n{ex}");
                return;
            }

            var teamUrl = new BarCodeReader().CaptureAndAnalyzeBarCode(bitmap);
            if (teamUrl == null)
            {
                // No barcode was found, so the event stays unhandled.
                return;
            }

            e.Handled = true;
            var parsedUrl = new ParsedUrl(teamUrl);
            // A link is accepted only with the scheme onepassword and first two parts team-account
            // and add; any other code opens sign-in with a message instead of prefilled fields.
            if (parsedUrl.Scheme != "onepassword" || parsedUrl.GetPart(0) != "team-account" || parsedUrl.GetPart(1) != "add")
            {
                The.AppHost.ShowTeamSignIn(null, null, null, null, "No account information found.");
                return;
            }
            The.AppHost.ShowTeamSignIn(parsedUrl.GetValue("server"), parsedUrl.GetValue("email"), parsedUrl.GetValue("key"), null, null);
        }
    }
}
