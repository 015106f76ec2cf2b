using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ImageMagick;
using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.Imaging;

public sealed partial class WicImageProcessor
{
    /// <summary>
    /// The image.threshold cut-off: mid grey, so a pixel at exactly 128 becomes white.
    /// </summary>
    private const int ThresholdLevel = 128;

    /// <summary>
    /// Checks the tool and the options, then decodes, orients, edits and encodes on a pool thread.
    /// Every output is a fresh bitmap, so no source metadata is carried over; the EXIF
    /// orientation is applied to the pixels instead.
    /// </summary>
    public Task ProcessAsync(string toolId, string sourcePath, Stream output, ImageOptions options, Action<double> progress, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!CanProcess(toolId)) throw new UserOperationException("Ismeretlen képművelet.");
        // Called only for its throw, which rejects unknown output formats before any file is read.
        GetOutputSuffix(toolId, options);
        if (options.Quality is < 1 or > 100) throw new UserOperationException("A minőség 1 és 100 között lehet.");
        if (toolId == "image.resize" && (options.MaxWidth is null && options.MaxHeight is null || options.MaxWidth is < 1 or > 20000 || options.MaxHeight is < 1 or > 20000))
            throw new UserOperationException("Az átméretezéshez 1–20000 képpontos legnagyobb szélesség vagy magasság szükséges.");
        if (toolId == "image.dpi" && options.Dpi is < 1 or > 2400) throw new UserOperationException("A DPI 1 és 2400 között lehet.");
        if (!output.CanWrite) throw new UserOperationException("Írható kimenet szükséges.");
        return Task.Run(() => Process(toolId, sourcePath, output, options, progress, token), token);
    }

    private void Process(string toolId, string sourcePath, Stream output, ImageOptions options, Action<double> progress, CancellationToken token)
    {
        // The source is held open with read sharing until the output is written, so it cannot be
        // replaced while it is decoded.
        using var file = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (file.Length <= 0 || file.Length > 209_715_200L) throw new UserOperationException("A kép legfeljebb 200 MiB lehet és nem lehet üres.");
        progress(5);
        var (source, orientation, sourceDpi) = Decode(file, token);
        token.ThrowIfCancellationRequested(); progress(35);
        source = Orient(source, orientation, token);
        // The caller learns the upright size, the one that crop boxes are given in.
        sourceDimensions?.Invoke(source.PixelWidth, source.PixelHeight);
        source = toolId switch
        {
            "image.resize" => Resize(source, options),
            // EXIF orientation 6 is a quarter turn clockwise and 2 a horizontal flip.
            "image.rotate" => Orient(source, 6, token),
            "image.mirror" => Orient(source, 2, token),
            "image.crop" => Crop(source, options),
            "image.dpi" => source,
            "image.grayscale" => AdjustLuminance(source, null, token),
            "image.threshold" => AdjustLuminance(source, ThresholdLevel, token),
            // image.convert and image.clean_metadata re-encode the upright pixels alone.
            _ => source,
        };
        token.ThrowIfCancellationRequested(); progress(70);
        if (options.Format is ImageOutputFormat.Jpeg or ImageOutputFormat.Bmp) source = WhiteBackground(source, token);
        // The steps above give 96 DPI; the requested DPI, or else the source's own, is set last.
        var dpi = toolId == "image.dpi" ? options.Dpi : (int)Math.Round(sourceDpi);
        if (dpi != 96 && dpi is >= 1 and <= 2400) source = WithDpi(source, dpi, token);
        using var encoded = new MemoryStream();
        switch (options.Format)
        {
            case ImageOutputFormat.Webp: WebpCodec.Save(source, encoded, options, token); break;
            case ImageOutputFormat.Ico: IconWriter.Save(source, encoded, 256, token); break;
            case ImageOutputFormat.Avif: SaveAvif(source, encoded, options.Quality, token); break;
            default:
                BitmapEncoder encoder = options.Format switch
                {
                    ImageOutputFormat.Png => new PngBitmapEncoder(),
                    ImageOutputFormat.Jpeg => new JpegBitmapEncoder { QualityLevel = options.Quality },
                    ImageOutputFormat.Bmp => new BmpBitmapEncoder(),
                    ImageOutputFormat.Tiff => new TiffBitmapEncoder { Compression = TiffCompressOption.Lzw },
                    _ => new GifBitmapEncoder(),
                };
                encoder.Frames.Add(BitmapFrame.Create(source));
                encoder.Save(encoded);
                break;
        }
        token.ThrowIfCancellationRequested(); progress(95);
        encoded.Position = 0;
        encoded.CopyTo(output);
        progress(100);
    }

    private static (BitmapSource Source, int Orientation, double Dpi) Decode(FileStream file, CancellationToken token)
    {
        if (WebpCodec.IsWebp(file))
        {
            var (webp, origin) = WebpCodec.Read(file, token);
            return (webp, origin is >= 1 and <= 8 ? origin : 1, 96);
        }
        var heif = HeifHeader.Read(file);
        if (heif.Kind != HeifKind.None)
        {
            if (heif.Sequence) throw new UserOperationException("Az animált vagy sorozatképes HEIF/AVIF még nem alakítható át. A képkockák megőrzése érdekében nem készült kimenet.");
            HeifHeader.ValidateDepth(file);
        }
        BitmapDecoder decoder;
        try { decoder = BitmapDecoder.Create(file, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad); }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException or ArgumentException or COMException)
        {
            throw new UserOperationException("A kép sérült, vagy a formátumát ez a gép nem tudja olvasni.");
        }
        if (decoder.Frames.Count != 1) throw new UserOperationException("A többképes fájl még nem alakítható át. A képkockák megőrzése érdekében nem készült kimenet.");
        var frame = decoder.Frames[0];
        GuardSize(frame.PixelWidth, frame.PixelHeight);
        return (frame, ReadOrientation(frame), frame.DpiX);
    }

    private static BitmapSource Resize(BitmapSource source, ImageOptions options)
    {
        // The box is MaxWidth × MaxHeight; a missing side does not limit. Without AllowUpscale
        // the scale stops at 1, so a small image keeps its size.
        var scale = Math.Min(options.MaxWidth is int maxWidth ? maxWidth / (double)source.PixelWidth : double.MaxValue,
            options.MaxHeight is int maxHeight ? maxHeight / (double)source.PixelHeight : double.MaxValue);
        if (!options.AllowUpscale) scale = Math.Min(1, scale);
        int width = Math.Max(1, (int)Math.Round(source.PixelWidth * scale)), height = Math.Max(1, (int)Math.Round(source.PixelHeight * scale));
        GuardSize(width, height);
        if (width == source.PixelWidth && height == source.PixelHeight) return source;
        return new TransformedBitmap(source, new ScaleTransform(width / (double)source.PixelWidth, height / (double)source.PixelHeight));
    }

    /// <summary>
    /// WPF has no AVIF encoder, so the bitmap goes to Magick.NET as PNG and is encoded there.
    /// </summary>
    private static void SaveAvif(BitmapSource source, Stream output, int quality, CancellationToken token)
    {
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(source));
        using var buffer = new MemoryStream();
        png.Save(buffer);
        token.ThrowIfCancellationRequested();
        buffer.Position = 0;
        using var image = new MagickImage(buffer, MagickFormat.Png);
        image.Quality = (uint)quality;
        image.Write(output, MagickFormat.Avif);
    }
}
