using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZXing;
using ZXing.Common;

namespace TalroNix.OnePassword
{
    /// <summary>
    /// Shows an account's setup code (its QrCode: sign-in address, e-mail and secret key) as a QR
    /// image, with the details as text.
    /// </summary>
    internal partial class SetupOtherDevicesFlyout : UserControl
    {
        readonly ScreenAccount Account;

        public SetupOtherDevicesFlyout(ScreenAccount account)
        {
            Account = account;
            InitializeComponent();
            DataContext = account;
            // PropertyChanged is attached on Loaded and detached on Unloaded, so the account does
            // not hold this view after it closes. Each load renders again.
            Loaded += (_, __) =>
            {
                Account.PropertyChanged += Account_PropertyChanged;
                RenderQrCode();
            };
            Unloaded += (_, __) => Account.PropertyChanged -= Account_PropertyChanged;
        }

        void Account_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ScreenAccount.QrCode))
                RenderQrCode();
        }

        void RenderQrCode()
        {
            // A local account has no setup code.
            if (string.IsNullOrEmpty(Account.QrCode))
            {
                QrCodeImage.Source = null;
                QrCodeImage.Visibility = Visibility.Collapsed;
                return;
            }

            var writer = new BarcodeWriterPixelData
            {
                Format = BarcodeFormat.QR_CODE,
                Options = new EncodingOptions { Width = 200, Height = 200, Margin = 1 }
            };
            // 200 by 200 is requested, but the bitmap takes its size from the returned pixel data.
            var pixelData = writer.Write(Account.QrCode);
            // At 96 dpi one pixel is one device-independent unit. The stride is Width * 4 bytes
            // for Bgra32.
            QrCodeImage.Source = BitmapSource.Create(pixelData.Width, pixelData.Height, 96, 96, PixelFormats.Bgra32, null, pixelData.Pixels, pixelData.Width * 4);
            QrCodeImage.Visibility = Visibility.Visible;
        }

        void CopySecretKey_Click(object sender, RoutedEventArgs e)
        {
            Account.CopySecretKey();
        }
    }
}
