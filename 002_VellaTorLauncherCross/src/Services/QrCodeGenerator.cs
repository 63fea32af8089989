/*
 * Encodes text as a medium-error-correction QR code, renders PNG bytes and decodes them into an
 * Avalonia bitmap.
 */
using System.IO;
using Avalonia.Media.Imaging;
using QRCoder;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Desktop QR generation for browser authorization handoff.</summary>
internal static class QrCodeGenerator
{
    public static Bitmap GenerateQrCode(string text, int pixelsPerModule = 8)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        using var png = new PngByteQRCode(data);
        // Each module spans pixelsPerModule pixels, quiet zone included.
        using var ms = new MemoryStream(png.GetGraphic(pixelsPerModule, drawQuietZones: true));
        return new Bitmap(ms);
    }
}
