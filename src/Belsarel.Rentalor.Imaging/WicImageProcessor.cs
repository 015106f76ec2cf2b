/*
 * Provides a Windows Imaging Component engine: it advertises its supported image operations,
 * reports availability only on Windows, and maps the requested output format to a file suffix. Its
 * pixel helpers share one pattern. They convert the source to a Bgra32 byte buffer, change the
 * bytes row by row, and rebuild a bitmap at 96 DPI. Cancellation is checked once per row.
 * User-facing errors are raised as UserOperationException.
 */
using System.IO;
using System.Runtime.InteropServices;

using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Belsarel.Rentalor.Core;
using Belsarel.Rentalor.Core.Engines;

namespace Belsarel.Rentalor.Imaging;

public sealed partial class WicImageProcessor(Action<int, int>? sourceDimensions = null) : IFileProcessor, IImageEngine, IToolEngine
{
    /// <summary>
    /// CanProcess matches tool ids against this list, so a new operation must be added here to be
    /// accepted.
    /// </summary>
    public EngineCapability Capability { get; } = new("windows.wic", "Windows Imaging Component",
        ["image.resize", "image.convert", "image.rotate", "image.mirror", "image.crop", "image.dpi",
            "image.grayscale", "image.threshold", "image.clean_metadata"]);

    public Task<EngineAvailability> GetAvailabilityAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Availability is true only on Windows, and the OS version string is the detail.
        return Task.FromResult(new EngineAvailability(OperatingSystem.IsWindows(), Environment.OSVersion.VersionString, null));
    }

    public bool CanProcess(string toolId) => Capability.Operations.Contains(toolId);
    /// <summary>
    /// The suffix depends only on options.Format and ignores toolId; an unlisted format throws a
    /// user-facing error.
    /// </summary>
    public string GetOutputSuffix(string toolId, ImageOptions options) => options.Format switch
    {
        ImageOutputFormat.Png => ".png",
        ImageOutputFormat.Jpeg => ".jpg",
        ImageOutputFormat.Bmp => ".bmp",
        ImageOutputFormat.Tiff => ".tiff",
        ImageOutputFormat.Gif => ".gif",
        ImageOutputFormat.Ico => ".ico",
        ImageOutputFormat.Webp => ".webp",
        ImageOutputFormat.Avif => ".avif",
        _ => throw new UserOperationException("Ismeretlen képformátum.")
    };
    private static BitmapSource WithDpi(BitmapSource source, int dpi, CancellationToken token)
    {
        // Stride rounds bits up to whole bytes. For example, width 10 at 1 bit per pixel gives (10
        // + 7) / 8 = 2 bytes. Checked arithmetic throws on overflow instead of sizing a wrong
        // buffer.
        int stride = checked((source.PixelWidth * source.Format.BitsPerPixel + 7) / 8);
        byte[] pixels = new byte[checked(stride * source.PixelHeight)];
        source.CopyPixels(pixels, stride, 0);
        token.ThrowIfCancellationRequested();
        // Keeps the pixels, format and palette unchanged and sets only the horizontal and vertical
        // DPI.
        return BitmapSource.Create(source.PixelWidth, source.PixelHeight, dpi, dpi, source.Format, source.Palette, pixels, stride);
    }

    /// <summary>
    /// With a null threshold this produces grayscale; otherwise each pixel becomes pure black or
    /// pure white.
    /// </summary>
    private static BitmapSource AdjustLuminance(BitmapSource source, int? threshold, CancellationToken token)
    {
        FormatConvertedBitmap bgra = new(source, PixelFormats.Bgra32, null, 0);
        int width = source.PixelWidth, height = source.PixelHeight; byte[] p = new byte[checked(width * height * 4)];
        bgra.CopyPixels(p, width * 4, 0);
        for (int y = 0; y < height; y++)
        {
            token.ThrowIfCancellationRequested();
            for (int x = 0; x < width; x++)
            {
                int i = (y * width + x) * 4;
                // In threshold mode, pixels are first blended over white and made opaque, so
                // transparent areas end up white. Grayscale mode keeps the alpha.
                if (threshold is not null)
                {
                    byte alpha = p[i + 3];
                    // Rounded blend toward white: channel 0 at alpha 128 gives (0 + 255 * 127 +
                    // 127) / 255 = 127.
                    for (int c = 0; c < 3; c++) p[i + c] = (byte)((p[i + c] * alpha + 255 * (255 - alpha) + 127) / 255);
                    p[i + 3] = 255;
                }
                // Uses weights 0.299 for red (byte i + 2), 0.587 for green and 0.114 for blue,
                // with +500 for rounding. Pure red 255 gives 76.
                int value = (299 * p[i + 2] + 587 * p[i + 1] + 114 * p[i] + 500) / 1000;
                byte level = threshold is null ? (byte)value : value >= threshold.Value ? (byte)255 : (byte)0;
                p[i] = p[i + 1] = p[i + 2] = level;
            }
        }
        // The source DPI is not carried over; output is always 96 DPI.
        return BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, p, width * 4);
    }

    private static BitmapSource Crop(BitmapSource source, ImageOptions options)
    {
        int left = options.CropLeft, top = options.CropTop, width = options.CropWidth, height = options.CropHeight;
        // In ratio mode the explicit offsets and size are replaced by the largest centered
        // rectangle of that ratio.
        if (options.CropByAspectRatio)
        {
            if (options.CropRatioWidth is < 1 or > 10000 || options.CropRatioHeight is < 1 or > 10000)
                throw new UserOperationException("A képarány mindkét értéke 1 és 10000 közötti egész szám legyen.");
            width = source.PixelWidth;
            height = source.PixelHeight;
            // Cross products in long avoid overflow. For example, 4000x3000 at 1:1 gives width
            // 3000 and left 500.
            if ((long)width * options.CropRatioHeight > (long)height * options.CropRatioWidth)
                width = checked((int)((long)height * options.CropRatioWidth / options.CropRatioHeight));
            else
                height = checked((int)((long)width * options.CropRatioHeight / options.CropRatioWidth));
            if (width < 1 || height < 1)
                throw new UserOperationException("Ez a képarány túl keskeny ehhez a képhez; legalább egy képpont szükséges mindkét irányban.");
            // One rounded edge may move by at most one source pixel.
            left = checked((source.PixelWidth - width) / 2);
            top = checked((source.PixelHeight - height) / 2);
        }
        // This bounds check covers both modes; the long sums keep an oversized offset plus size
        // from wrapping.
        if (left < 0 || top < 0 || width < 1 || height < 1 ||
            (long)left + width > source.PixelWidth || (long)top + height > source.PixelHeight)
            throw new UserOperationException("A kivágásnak teljesen a tájoláshelyes képen belül kell lennie. Ellenőrizd a kezdőpontot és a méretet.");
        return new CroppedBitmap(source, new Int32Rect(left, top, width, height));
    }

    private static void GuardSize(int width, int height)
    {
        // Accepts at most 40,000,000 pixels; 8000x5001 = 40,008,000 is rejected.
        if (width < 1 || height < 1 || (long)width * height > 40_000_000L)
            throw new UserOperationException("A kép mérete meghaladja a 40 megapixeles biztonsági korlátot.");
    }

    private static int ReadOrientation(BitmapFrame frame)
    {
        // Reads EXIF tag 274 (Orientation). It tries the APP1 path first, then the plain IFD path.
        // The first value in 1–8 wins; missing or invalid values mean 1.
        if (frame.Metadata is not BitmapMetadata metadata)
            return 1;
        foreach (string query in new[] { "/app1/ifd/{ushort=274}", "/ifd/{ushort=274}" })
            try
            {
                if (metadata.GetQuery(query) is { } value)
                {
                    int orientation = Convert.ToInt32(value);
                    if (orientation is >= 1 and <= 8) return orientation;
                }
            }
            catch (Exception ex) when (ex is NotSupportedException or ArgumentException or InvalidOperationException) { }
        return 1;
    }

    private static BitmapSource Orient(BitmapSource source, int orientation, CancellationToken token)
    {
        FormatConvertedBitmap bgra = new(source, PixelFormats.Bgra32, null, 0);
        int w = source.PixelWidth, h = source.PixelHeight;
        byte[] p = new byte[checked(w * h * 4)]; bgra.CopyPixels(p, w * 4, 0);
        token.ThrowIfCancellationRequested();
        // Orientation 1 still returns a fresh Bgra32 copy at 96 DPI.
        if (orientation == 1)
            return BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, p, w * 4);
        // Orientations 5–8 swap width and height. The buffer length is unchanged because the pixel
        // count is the same.
        bool swap = orientation >= 5; int ow = swap ? h : w, oh = swap ? w : h; byte[] o = new byte[p.Length];
        for (int y = 0; y < h; y++)
        {
            token.ThrowIfCancellationRequested();
            for (int x = 0; x < w; x++)
            {
                var (ox, oy) = orientation switch
                {
                    2 => (w - 1 - x, y),
                    3 => (w - 1 - x, h - 1 - y),
                    4 => (x, h - 1 - y),
                    5 => (y, x),
                    6 => (h - 1 - y, x),
                    7 => (h - 1 - y, w - 1 - x),
                    8 => (y, w - 1 - x),
                    _ => (x, y)
                };
                // Copies one 4-byte pixel, using the output width ow to index the target. With
                // orientation 6 and w=4, h=2, source (0,0) lands at (1,0), a clockwise quarter
                // turn.
                Buffer.BlockCopy(p, (y * w + x) * 4, o, (oy * ow + ox) * 4, 4);
            }
        }
        return BitmapSource.Create(ow, oh, 96, 96, PixelFormats.Bgra32, null, o, ow * 4);
    }

    private static BitmapSource WhiteBackground(BitmapSource source, CancellationToken token)
    {
        FormatConvertedBitmap bgra = new(source, PixelFormats.Bgra32, null, 0);
        int width = source.PixelWidth, height = source.PixelHeight; byte[] pixels = new byte[checked(width * height * 4)];
        bgra.CopyPixels(pixels, width * 4, 0);
        for (int y = 0; y < height; y++)
        {
            token.ThrowIfCancellationRequested();
            for (int x = 0; x < width; x++)
            {
                int i = (y * width + x) * 4;
                byte alpha = pixels[i + 3];
                // Uses the same rounded blend over white as threshold mode, so transparency
                // becomes white.
                for (int c = 0; c < 3; c++) pixels[i + c] = (byte)((pixels[i + c] * alpha + 255 * (255 - alpha) + 127) / 255);
                pixels[i + 3] = 255;
            }
        }
        // Converting to Bgr24 removes the now fully opaque alpha channel.
        return new FormatConvertedBitmap(BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4),
            PixelFormats.Bgr24, null, 0);
    }
}
