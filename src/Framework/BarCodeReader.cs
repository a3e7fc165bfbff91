/*
 * Decodes a bar code from a bitmap with ZXing, logs whether one was found, and returns its text or
 * null.
 */
using Microsoft.Extensions.Logging;
using System;
using ZXing;
using System.Drawing;

namespace TalroNix.OnePassword.Framework {
    public sealed class BarCodeReader {
        private static readonly ILogger Logger = The.LoggerFactory.CreateLogger<BarCodeReader>();

        public string CaptureAndAnalyzeBarCode(Bitmap bitmap) {
            // AutoRotate and TryHarder make decoding slower but let it find codes that are rotated
            // or hard to read.
            var reader = new BarcodeReader {
                AutoRotate = true
            };
            reader.Options.TryHarder = true;
            Result result;
            try {
                result = reader.Decode(bitmap);
            } catch (Exception ex) when (ex is NullReferenceException || ex is ArgumentException) {
                // Only these two exception types become a null result; any other exception reaches
                // the caller.
                Logger.LogError(0, ex, "Can not find bar code in image {width}x{height}.", bitmap.Width, bitmap.Height);
                return null;
            }
            if (result != null)
                Logger.LogInformation("Decoded {barcodeFormat} bar code.", result.BarcodeFormat);
            else
                Logger.LogWarning("No usable bar code found.");
            // Null here means no bar code was decoded.
            return result?.Text;
        }
    }
}
