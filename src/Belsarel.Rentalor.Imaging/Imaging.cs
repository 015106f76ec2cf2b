using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Xml.Linq;
using ImageMagick;
using SkiaSharp;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Belsarel.Rentalor.Core;
namespace Belsarel.Rentalor.Imaging;

public sealed class ImageWatermarkProcessor : IFileProcessor
{
    private readonly WicImageProcessor encoder = new(null);

    public bool CanProcess(string toolId) => toolId is "image.text_watermark" or "image.image_watermark";
    public string GetOutputSuffix(string toolId, ImageOptions options) => encoder.GetOutputSuffix("image.convert", options);

    public async Task ProcessAsync(string toolId, string sourcePath, Stream output, ImageOptions options, Action<double> progress, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!CanProcess(toolId) || !Enum.IsDefined(options.WatermarkPlacement) || !double.IsFinite(options.WatermarkOpacity)
            || options.WatermarkOpacity <= 0 || options.WatermarkOpacity > 1 || !double.IsFinite(options.WatermarkScale)
            || options.WatermarkScale < .05 || options.WatermarkScale > .8)
            throw new UserOperationException("A vízjel átlátszatlansága 1–100%, mérete 5–80% lehet.");
        if (toolId == "image.text_watermark" && (string.IsNullOrWhiteSpace(options.WatermarkText) || options.WatermarkText.Length > 512 || options.WatermarkText.Any(char.IsControl)))
            throw new UserOperationException("A vízjel legfeljebb 512 karakteres, egysoros szöveg legyen.");
        using var sourceLease = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        var source = await Load(sourcePath).ConfigureAwait(false);
        // Each input file is held open with read sharing while it is decoded, so it cannot be
        // replaced or deleted in the meantime.
        BitmapSource? logo = null; using var logoLease = toolId == "image.image_watermark" ? new FileStream(options.WatermarkImagePath, FileMode.Open, FileAccess.Read, FileShare.Read) : null;
        if (logoLease != null) logo = await Load(options.WatermarkImagePath).ConfigureAwait(false);
        token.ThrowIfCancellationRequested(); progress(35);
        var completion = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        // WPF drawing and RenderTargetBitmap need an STA thread, so rendering runs on a dedicated
        // thread and hands its PNG back through the completion source, which carries any exception
        // along with it.
        var renderer = new Thread(() =>
        {
            try
            {
                token.ThrowIfCancellationRequested();
                var width = source.PixelWidth; var height = source.PixelHeight;
                // The margin is 3% of the shorter side. For a 2000×1000 image at scale 0.3, margin
                // = 30, maxWidth = min(600, 1940) = 600 and maxHeight = 940.
                var margin = Math.Max(1, Math.Min(width, height) * .03); var maxWidth = Math.Max(1, Math.Min(width * options.WatermarkScale, width - 2 * margin)); var maxHeight = Math.Max(1, height - 2 * margin);
                var visual = new DrawingVisual();
                using (var drawing = visual.RenderOpen())
                {
                    // Opacity is pushed after the base image is drawn, so it fades only the
                    // watermark; the Pop further down closes it.
                    drawing.DrawImage(source, new System.Windows.Rect(0, 0, width, height)); drawing.PushOpacity(options.WatermarkOpacity);
                    double watermarkWidth, watermarkHeight; FormattedText? formatted = null;
                    if (logo != null)
                    {
                        var scale = Math.Min(maxWidth / logo.PixelWidth, maxHeight / logo.PixelHeight); watermarkWidth = logo.PixelWidth * scale; watermarkHeight = logo.PixelHeight * scale;
                    }
                    else
                    {
                        // The text is measured at size 100 and then rescaled in proportion, so the
                        // scaled text fits both the width and height limits.
                        formatted = new FormattedText(options.WatermarkText, CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight, new Typeface("Segoe UI"), 100, System.Windows.Media.Brushes.White, 1);
                        var scale = Math.Min(maxWidth / Math.Max(1, formatted.WidthIncludingTrailingWhitespace), maxHeight / Math.Max(1, formatted.Height)); formatted.SetFontSize(Math.Max(.1, 100 * scale));
                        watermarkWidth = formatted.WidthIncludingTrailingWhitespace; watermarkHeight = formatted.Height;
                    }
                    // Anything other than Centered goes to the bottom-right corner, inset by the
                    // margin.
                    var left = options.WatermarkPlacement == WatermarkPlacement.Centered ? (width - watermarkWidth) / 2 : width - margin - watermarkWidth;
                    var top = options.WatermarkPlacement == WatermarkPlacement.Centered ? (height - watermarkHeight) / 2 : height - margin - watermarkHeight;
                    if (logo != null) drawing.DrawImage(logo, new System.Windows.Rect(left, top, watermarkWidth, watermarkHeight)); else drawing.DrawText(formatted!, new System.Windows.Point(left, top));
                    drawing.Pop();
                }
                var bitmap = new RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32); bitmap.Render(visual);
                token.ThrowIfCancellationRequested();
                var encoded = new PngBitmapEncoder(); encoded.Frames.Add(BitmapFrame.Create(bitmap)); using var buffer = new MemoryStream();
                encoded.Save(buffer); completion.SetResult(buffer.ToArray());
            }
            catch (Exception ex) { completion.SetException(ex); }
        }) { IsBackground = true, Name = "BELSAREL vízjel" }; renderer.SetApartmentState(ApartmentState.STA); renderer.Start();
        var png = await completion.Task.ConfigureAwait(false); token.ThrowIfCancellationRequested(); progress(70);
        // A private folder per run avoids name clashes between concurrent jobs. The finally block
        // removes the folder only after the file inside it has been deleted.
        var tempDirectory = Path.Combine(Path.GetTempPath(), "rentalor-watermark-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(tempDirectory);
        var temporary = Path.Combine(tempDirectory, "image.png");
        try
        {
            await File.WriteAllBytesAsync(temporary, png, token).ConfigureAwait(false);
            // The first 70% of progress was used above, so the final save is mapped onto 70–99%.
            await encoder.ProcessAsync("image.convert", temporary, output, options, v => progress(70 + v * .29), token).ConfigureAwait(false);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); Directory.Delete(tempDirectory); }

        async Task<BitmapSource> Load(string path)
        {
            using var png = new MemoryStream();
            // Every input goes through the converter to PNG first, so WPF only ever decodes PNG,
            // whatever the source format.
            await encoder.ProcessAsync("image.convert", path, png, new ImageOptions { Format = ImageOutputFormat.Png }, _ => { }, token).ConfigureAwait(false);
            // The frame is frozen and fully cached so the renderer thread can use it after this
            // stream is disposed.
            token.ThrowIfCancellationRequested(); png.Position = 0; var frame = BitmapDecoder.Create(png, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0]; frame.Freeze(); return frame;
        }
    }
}

public sealed class ScanImageProcessor : IFileProcessor
{
    private readonly WicImageProcessor encoder = new(null);
    public bool CanProcess(string id) => id is "image.deskew" or "image.denoise" or "image.brighten" or "image.contrast";
    public string GetOutputSuffix(string id, ImageOptions options) => encoder.GetOutputSuffix("image.convert", options);

    public async Task ProcessAsync(string id, string sourcePath, Stream output, ImageOptions options, Action<double> progress, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!CanProcess(id)) throw new UserOperationException("Ismeretlen képjavítás.");
        using var lease = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The stream lease keeps the file from being changed while it is read, and the size check
        // happens before any decoding.
        if (lease.Length > 209_715_200L) throw new UserOperationException("A kép legfeljebb 200 MiB lehet.");
        using var normalized = new MemoryStream(); await encoder.ProcessAsync("image.convert", sourcePath, normalized, new ImageOptions { Format = ImageOutputFormat.Png }, _ => { }, token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested(); normalized.Position = 0; progress(25); using var image = new MagickImage(normalized, MagickFormat.Png);
        // Transparency is flattened onto white first, so despeckle and contrast work on opaque
        // pixels and transparent areas come out as paper white.
        image.BackgroundColor = MagickColors.White; image.Alpha(AlphaAction.Remove); image.Alpha(AlphaAction.Off);
        if ((ulong)image.Width * image.Height > 40_000_000UL) throw new UserOperationException("A kép legfeljebb 40 megapixeles lehet.");
        switch (id)
        {
            case "image.deskew":
                using (var analysis = image.Clone())
                {
                    // The skew angle is measured on a copy shrunk to fit in 1024×1024, which keeps
                    // the analysis cheap; the angle does not depend on scale, so it is then
                    // applied to the full image.
                    analysis.Resize(new MagickGeometry(1024, 1024) { Greater = true });
                    var angle = analysis.Deskew(new Percentage(40));
                    if (!double.IsFinite(angle) || Math.Abs(angle) > 10)
                        throw new UserOperationException("Csak legfeljebb 10 fokos szkennelési ferdeség javítható. A kép nem módosult.");
                    var radians = Math.Abs(angle) * Math.PI / 180;
                    // Bounding box of the rotated page: a 1000×2000 image at 5° needs about 1171 ×
                    // 2080 pixels, plus a 4-pixel margin, so the size check runs before the
                    // rotation is done.
                    var rotatedWidth = Math.Ceiling(image.Width * Math.Cos(radians) + image.Height * Math.Sin(radians)) + 4;
                    var rotatedHeight = Math.Ceiling(image.Height * Math.Cos(radians) + image.Width * Math.Sin(radians)) + 4;
                    if (rotatedWidth * rotatedHeight > 40_000_000d) throw new UserOperationException("A kiegyenesített kép meghaladná a 40 megapixelt.");
                    // Angles below 0.05° are left alone so an almost straight page is not
                    // resampled for no visible gain.
                    token.ThrowIfCancellationRequested(); if (Math.Abs(angle) >= .05) image.Rotate(angle);
                }
                break;
            case "image.denoise": image.Despeckle(); break;
            case "image.brighten": image.BrightnessContrast(new Percentage(10), new Percentage(0)); break;
            case "image.contrast": image.BrightnessContrast(new Percentage(0), new Percentage(15)); break;
        }
        token.ThrowIfCancellationRequested(); progress(65);
        // Checked again after the edit, because rotation enlarges the canvas.
        if ((ulong)image.Width * image.Height > 40_000_000UL) throw new UserOperationException("A kimenet meghaladja a 40 megapixelt.");
        image.Strip();
        var directory = Path.Combine(Path.GetTempPath(), "rentalor-scan-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "image.png");
        try
        {
            image.Write(path, MagickFormat.Png); token.ThrowIfCancellationRequested();
            await encoder.ProcessAsync("image.convert", path, output, options, v => progress(65 + v * .34), token).ConfigureAwait(false);
        }
        finally { if (File.Exists(path)) File.Delete(path); Directory.Delete(directory); }
    }
}

internal static class WebpCodec
{
    public static bool IsWebp(Stream input)
    {
        Span<byte> header = stackalloc byte[12];
        var count = input.Read(header);
        // The position is rewound so the caller can hand the same stream to a decoder. This needs
        // a seekable stream.
        input.Position = 0;
        return count == 12 && header[..4].SequenceEqual("RIFF"u8) && header[8..].SequenceEqual("WEBP"u8);
    }

    public static (BitmapSource Source, int Orientation) Read(Stream input, CancellationToken token)
    {
        if (input.Length > 200_000_000L) throw new UserOperationException("A WebP fájl meghaladja a 200 MB-os korlátot.");
        token.ThrowIfCancellationRequested();
        using var managed = new SKManagedStream(input, false); using var codec = SKCodec.Create(managed);
        if (codec == null || codec.EncodedFormat != SKEncodedImageFormat.Webp) throw new UserOperationException("A WebP kép sérült vagy nem olvasható.");
        if (codec.FrameCount > 1) throw new UserOperationException("Az animált WebP még nem alakítható át. A képkockák megőrzése érdekében nem készült kimenet.");
        var width = codec.Info.Width; var height = codec.Info.Height;
        if (width < 1 || height < 1 || (long)width * height > 40_000_000L) throw new UserOperationException("A kép mérete meghaladja a 40 megapixeles biztonsági korlátot.");
        using var colorSpace = SKColorSpace.CreateSrgb();
        using var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul, colorSpace));
        if (codec.GetPixels(bitmap.Info, bitmap.GetPixels()) != SKCodecResult.Success) throw new UserOperationException("A WebP kép hiányos vagy sérült.");
        token.ThrowIfCancellationRequested();
        // Four bytes per Bgra8888 pixel; checked turns an overflow into an exception rather than a
        // short buffer. The 40-megapixel limit keeps this near 160 MB at most.
        var bytes = new byte[checked(width * height * 4)];
        Marshal.Copy(bitmap.GetPixels(), bytes, 0, bytes.Length);
        // The WPF source is flat 96 DPI; the encoded origin is handed back separately so the
        // caller can apply the rotation or flip itself.
        return (BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, bytes, width * 4), (int)codec.EncodedOrigin);
    }

    public static void Save(BitmapSource source, Stream output, ImageOptions options, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Any incoming pixel format is converted to Bgra32 so its byte layout matches the Bgra8888
        // unpremultiplied Skia bitmap it is copied into.
        var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        var bytes = new byte[checked(source.PixelWidth * source.PixelHeight * 4)];
        converted.CopyPixels(bytes, source.PixelWidth * 4, 0);
        using var bitmap = new SKBitmap(new SKImageInfo(source.PixelWidth, source.PixelHeight, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        Marshal.Copy(bytes,0,bitmap.GetPixels(),bytes.Length);
        using var pixels = bitmap.PeekPixels();
        // In lossless mode the second argument is the effort setting, so it is fixed at 75; in
        // lossy mode it is the user's quality.
        var encoded = new SKWebpEncoderOptions(options.WebpLossless ? SKWebpEncoderCompression.Lossless : SKWebpEncoderCompression.Lossy,
            options.WebpLossless ? 75 : options.Quality);
        using var data = pixels.Encode(encoded); if (data == null) throw new UserOperationException("A WebP kép mentése nem sikerült.");
        token.ThrowIfCancellationRequested(); data.SaveTo(output);
    }
}
