using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using QRCoder;
using static drariZa.DialogChrome;

namespace drariZa;

// The payload holds the device's secret: it is drawn, never logged.
public sealed class DeviceQrWindow : Window
{
    public DeviceQrWindow(string title, string qrPayload)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(PngByteQRCodeHelper.GetQRCode(qrPayload, QRCodeGenerator.ECCLevel.M, 10));
        image.EndInit();

        Build(this, title, "QR-код доступа", 420,
            Stack(Label("Отсканируйте код в мобильном приложении. Не показывайте его посторонним."),
                new Border
                {
                    Background = System.Windows.Media.Brushes.White,
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(10),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Child = new Image { Source = image, Width = 300, Height = 300 }
                }),
            Ok(this, "Готово"));
    }
}
