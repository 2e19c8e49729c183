using ImageMagick;
using ZXing;

namespace Donustur.Engine.Qr;

public sealed partial class QrEngine
{
    /// <summary>
    /// Görselin RGB piksellerini ZXing ile tarar; QR kod veya barkod bulunamazsa null döner.
    /// </summary>
    private static string? DecodeFromMagickImage(MagickImage image)
    {
        // Produces 3 bytes per pixel, row by row, matching RGB24 with alpha dropped. For example,
        // a 100x50 image gives 15,000 bytes.
        using var pixels = image.GetPixels();
        var rgb = pixels.ToByteArray(PixelMapping.RGB);
        if (rgb == null || rgb.Length == 0)
            return null;

        var source = new RGBLuminanceSource(rgb, (int)image.Width, (int)image.Height, RGBLuminanceSource.BitmapFormat.RGB24);
        // TryHarder is slower but more thorough. Only the first decoded result's text is returned.
        var reader = new BarcodeReaderGeneric { Options = { TryHarder = true } };
        return reader.Decode(source)?.Text;
    }
}
