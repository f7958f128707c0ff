/*
 * Renders a payload as a QR code with medium error correction, producing PNG bytes that are
 * decoded into a frozen WPF bitmap.
 */
using System.IO;
using System.Windows.Media.Imaging;
using QRCoder;

namespace VideoImport.Helpers;

public static class QrCodeHelper
{
    public static BitmapSource GenerateQrBitmap(string payload, int pixelsPerModule = 10)
    {
        using QRCodeGenerator generator = new();
        using QRCodeData data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
        byte[] pngBytes = new PngByteQRCode(data).GetGraphic(pixelsPerModule);

        BitmapImage bitmap = new();
        using MemoryStream stream = new(pngBytes);
        bitmap.BeginInit();
        // OnLoad reads the whole stream during EndInit, so disposing the MemoryStream on return is
        // fine.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        // Freezing makes the bitmap read-only and usable from other threads.
        bitmap.Freeze();
        return bitmap;
    }
}
