/*
 * Flattens an image onto an opaque white background, and for the portrait tool also fits it into a
 * 413×531 pixel canvas at 300 DPI. ProcessAsync first runs WicImageProcessor's convert step to an
 * in-memory PNG, decodes it to Bgra32, crops and scales for portrait, then blends every pixel over
 * white. The result is saved as a temporary PNG and sent through WicImageProcessor again, which
 * writes the requested format to the output. The temporary file is deleted in a finally block.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.Imaging;

public sealed class ImageLayoutProcessor : IFileProcessor
{
    public bool CanProcess(string toolId) => toolId is "image.white_background" or "image.portrait";

    /// <summary>
    /// Reports the same suffix the convert tool gives for these options.
    /// </summary>
    public string GetOutputSuffix(string toolId, ImageOptions options) => new WicImageProcessor(null).GetOutputSuffix("image.convert", options);

    public async Task ProcessAsync(string toolId, string sourcePath, Stream output, ImageOptions options, Action<double> progress, CancellationToken token)
    {
        if (!CanProcess(toolId)) throw new UserOperationException("Ismeretlen képelrendezés.");
        var portrait = toolId == "image.portrait";
        // Portrait output is limited to four formats, checked before any decoding work starts.
        if (portrait && options.Format is not (ImageOutputFormat.Png or ImageOutputFormat.Jpeg or ImageOutputFormat.Bmp or ImageOutputFormat.Tiff))
            throw new UserOperationException("A 35×45 mm-es kép PNG, JPEG, BMP vagy TIFF lehet.");
        token.ThrowIfCancellationRequested();
        using var normalized = new MemoryStream();
        var processor = new WicImageProcessor(null);
        // If the inner step reports 0 to 100, this maps its progress onto 0 to 30.
        await processor.ProcessAsync("image.convert", sourcePath, normalized, new ImageOptions { Format = ImageOutputFormat.Png }, p => progress(p * 0.30), token);
        normalized.Position = 0;
        // Bgra32 fixes four bytes per pixel with alpha last, which the copy and blend loops rely
        // on.
        BitmapSource source = new FormatConvertedBitmap(
            new PngBitmapDecoder(normalized, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0], PixelFormats.Bgra32, null, 0);
        if (portrait)
        {
            const double targetAspect = 35.0 / 45.0;
            if (options.PortraitCrop)
            {
                // For a 1000×1000 source, cropWidth is min(1000, floor(1000 × 35/45)) = 777 and
                // cropHeight is min(1000, 1285) = 1000, giving a centred 777×1000 crop at x = 111.
                var cropWidth = Math.Min(source.PixelWidth, Math.Max(1, (int)Math.Floor(source.PixelHeight * targetAspect)));
                var cropHeight = Math.Min(source.PixelHeight, Math.Max(1, (int)Math.Floor(source.PixelWidth / targetAspect)));
                source = new CroppedBitmap(source, new Int32Rect((source.PixelWidth - cropWidth) / 2, (source.PixelHeight - cropHeight) / 2, cropWidth, cropHeight));
            }
            var outputScale = Math.Min(413d / source.PixelWidth, 531d / source.PixelHeight);
            // A cropped source is stretched to exactly 413×531; otherwise it is fitted inside, so
            // a 1000×1000 source scales by 0.413 to 413×413.
            var scaledWidth = options.PortraitCrop ? 413 : Math.Max(1, (int)Math.Floor(source.PixelWidth * outputScale));
            var scaledHeight = options.PortraitCrop ? 531 : Math.Max(1, (int)Math.Floor(source.PixelHeight * outputScale));
            source = new TransformedBitmap(source, new ScaleTransform(
                (double)scaledWidth / source.PixelWidth,
                (double)scaledHeight / source.PixelHeight));
            // Converted again so CopyPixels below still reads Bgra32.
            source = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        }
        var width = source.PixelWidth;
        var height = source.PixelHeight;
        var targetWidth = portrait ? 413 : width;
        var targetHeight = portrait ? 531 : height;
        // checked makes an oversized buffer throw OverflowException instead of wrapping.
        var bytes = new byte[checked(width * height * 4)];
        source.CopyPixels(bytes, width * 4, 0);
        var white = new byte[checked(targetWidth * targetHeight * 4)];
        // Filling with 255 makes every canvas pixel white and opaque; the loop never writes the
        // alpha byte, so the output has no transparency.
        Array.Fill(white, (byte)255);
        var offsetX = (targetWidth - width) / 2;
        // Centres the image, so 413×413 inside 531 rows starts at row 59; for non-portrait both
        // offsets are zero.
        var offsetY = (targetHeight - height) / 2;
        for (var y = 0; y < height; y++)
        {
            token.ThrowIfCancellationRequested();
            for (var x = 0; x < width; x++)
            {
                var s = (y * width + x) * 4;
                var d = ((y + offsetY) * targetWidth + x + offsetX) * 4;
                var a = bytes[s + 3];
                // Blends over white with rounding: alpha 0 gives 255, and a black pixel with alpha
                // 128 gives (0 + 255 × 127 + 127) / 255 = 127.
                for (var c = 0; c < 3; c++) white[d + c] = (byte)((bytes[s + c] * a + 255 * (255 - a) + 127) / 255);
            }
        }
        token.ThrowIfCancellationRequested();
        progress(65);
        // White, not transparent, is written into every alpha pixel before encoding.
        var final = BitmapSource.Create(targetWidth, targetHeight, portrait ? 300 : 96, portrait ? 300 : 96, PixelFormats.Bgra32, null, white, targetWidth * 4);
        final.Freeze();
        var temp = Path.Combine(Path.GetTempPath(), "Belsarel-layout-" + Guid.NewGuid().ToString("N") + ".png");
        try
        {
            // The inner using closes the temporary file before the second pass opens it.
            using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var encoder = new PngBitmapEncoder { Frames = { BitmapFrame.Create(final) } };
                encoder.Save(file);
            }
            // Portrait goes through the DPI tool and other layouts through convert, both with Dpi
            // 300; progress then runs from 65 to 99.
            await processor.ProcessAsync(portrait ? "image.dpi" : "image.convert", temp, output,
                options with { Dpi = 300 }, p => progress(65 + p * 0.34), token);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
