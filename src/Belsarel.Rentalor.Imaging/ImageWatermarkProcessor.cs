/*
 * Draws a semi-transparent text or logo watermark onto an image and encodes the result in the
 * requested output format. The source, and for the logo tool the logo file, are first converted to
 * PNG in memory by the WIC processor and decoded into frozen bitmaps. Drawing runs on a dedicated
 * STA background thread, because WPF drawing objects need one, and the PNG bytes come back through
 * a completion source. Those bytes are written to a fresh temporary folder, and that file is
 * re-encoded by the "image.convert" tool with the caller's options. Progress reports 35 after
 * loading, 70 after drawing, then 70–99 during the final encode.
 */
using System.Globalization;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Belsarel.Rentalor.Core;
namespace Belsarel.Rentalor.Imaging;

public sealed class ImageWatermarkProcessor : IFileProcessor
{
    /// <summary>
    /// One WIC processor normalizes the inputs to PNG and also makes the final encode.
    /// </summary>
    private readonly WicImageProcessor encoder = new(null);

    public bool CanProcess(string toolId) => toolId is "image.text_watermark" or "image.image_watermark";
    /// <summary>
    /// The suffix comes from the convert tool because that tool, with these options, writes the
    /// final output.
    /// </summary>
    public string GetOutputSuffix(string toolId, ImageOptions options) => encoder.GetOutputSuffix("image.convert", options);

    public async Task ProcessAsync(string toolId, string sourcePath, Stream output, ImageOptions options, Action<double> progress, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Opacity must be in (0, 1] and scale in [0.05, 0.8]. An unknown tool or placement gets
        // the same message.
        if (!CanProcess(toolId) || !Enum.IsDefined(options.WatermarkPlacement) || !double.IsFinite(options.WatermarkOpacity)
            || options.WatermarkOpacity <= 0 || options.WatermarkOpacity > 1 || !double.IsFinite(options.WatermarkScale)
            || options.WatermarkScale < .05 || options.WatermarkScale > .8)
            throw new UserOperationException("A vízjel átlátszatlansága 1–100%, mérete 5–80% lehet.");
        // Rejecting control characters also rejects line breaks, which keeps the text on one line.
        if (toolId == "image.text_watermark" && (string.IsNullOrWhiteSpace(options.WatermarkText) || options.WatermarkText.Length > 512 || options.WatermarkText.Any(char.IsControl)))
            throw new UserOperationException("A vízjel legfeljebb 512 karakteres, egysoros szöveg legyen.");
        // Opened with read-only sharing, so no one can write to the file while it is loaded.
        using var sourceLease = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        var source = await Load(sourcePath).ConfigureAwait(false);
        BitmapSource? logo = null; using var logoLease = toolId == "image.image_watermark" ? new FileStream(options.WatermarkImagePath, FileMode.Open, FileAccess.Read, FileShare.Read) : null;
        if (logoLease != null) logo = await Load(options.WatermarkImagePath).ConfigureAwait(false);
        token.ThrowIfCancellationRequested(); progress(35);
        // Continuations run asynchronously, so the awaiting code does not resume on the render
        // thread inside SetResult.
        var completion = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        var renderer = new Thread(() =>
        {
            try
            {
                token.ThrowIfCancellationRequested();
                var width = source.PixelWidth; var height = source.PixelHeight;
                // The margin is 3% of the shorter side. For 4000×3000 at scale 0.3, margin = 90,
                // maxWidth = min(1200, 3820) = 1200 and maxHeight = 2820.
                var margin = Math.Max(1, Math.Min(width, height) * .03); var maxWidth = Math.Max(1, Math.Min(width * options.WatermarkScale, width - 2 * margin)); var maxHeight = Math.Max(1, height - 2 * margin);
                var visual = new DrawingVisual();
                using (var drawing = visual.RenderOpen())
                {
                    // Opacity is pushed after the source is drawn, so only the watermark fades
                    // until the Pop below.
                    drawing.DrawImage(source, new System.Windows.Rect(0, 0, width, height)); drawing.PushOpacity(options.WatermarkOpacity);
                    double watermarkWidth, watermarkHeight; FormattedText? formatted = null;
                    if (logo != null)
                    {
                        // The logo is fitted uniformly and can grow. A 600×300 logo in 1200×2820
                        // gets scale min(2, 9.4) = 2, giving 1200×600.
                        var scale = Math.Min(maxWidth / logo.PixelWidth, maxHeight / logo.PixelHeight); watermarkWidth = logo.PixelWidth * scale; watermarkHeight = logo.PixelHeight * scale;
                    }
                    else
                    {
                        // The text is laid out at size 100, then resized to fit. At 500×133 in
                        // 1200×2820, scale is 2.4 and the font becomes 240. Max(1, …) avoids
                        // dividing by zero.
                        formatted = new FormattedText(options.WatermarkText, CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight, new Typeface("Segoe UI"), 100, System.Windows.Media.Brushes.White, 1);
                        var scale = Math.Min(maxWidth / Math.Max(1, formatted.WidthIncludingTrailingWhitespace), maxHeight / Math.Max(1, formatted.Height)); formatted.SetFontSize(Math.Max(.1, 100 * scale));
                        watermarkWidth = formatted.WidthIncludingTrailingWhitespace; watermarkHeight = formatted.Height;
                    }
                    // Any placement other than Centered puts the watermark in the bottom-right
                    // corner, inside the margin.
                    var left = options.WatermarkPlacement == WatermarkPlacement.Centered ? (width - watermarkWidth) / 2 : width - margin - watermarkWidth;
                    var top = options.WatermarkPlacement == WatermarkPlacement.Centered ? (height - watermarkHeight) / 2 : height - margin - watermarkHeight;
                    if (logo != null) drawing.DrawImage(logo, new System.Windows.Rect(left, top, watermarkWidth, watermarkHeight)); else drawing.DrawText(formatted!, new System.Windows.Point(left, top));
                    drawing.Pop();
                }
                // At 96 DPI, drawing units equal pixels.
                var bitmap = new RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32); bitmap.Render(visual);
                token.ThrowIfCancellationRequested();
                var pngEncoder = new PngBitmapEncoder(); pngEncoder.Frames.Add(BitmapFrame.Create(bitmap)); using var buffer = new MemoryStream();
                // Errors, including cancellation, go to SetException so that the awaiting caller
                // sees them.
                pngEncoder.Save(buffer); completion.SetResult(buffer.ToArray());
            }
            catch (Exception ex) { completion.SetException(ex); }
        }) { IsBackground = true, Name = "BELSAREL vízjel" }; renderer.SetApartmentState(ApartmentState.STA); renderer.Start();
        var png = await completion.Task.ConfigureAwait(false); token.ThrowIfCancellationRequested(); progress(70);
        // A unique folder per call keeps parallel runs apart. The finally block removes it.
        var tempDirectory = Path.Combine(Path.GetTempPath(), "rentalor-watermark-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(tempDirectory);
        var temporary = Path.Combine(tempDirectory, "image.png");
        try
        {
            await File.WriteAllBytesAsync(temporary, png, token).ConfigureAwait(false);
            // The convert tool reports 0–100, which maps to 70–99.
            await encoder.ProcessAsync("image.convert", temporary, output, options, v => progress(70 + v * .29), token).ConfigureAwait(false);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); Directory.Delete(tempDirectory); }

        // The bitmap is decoded with OnLoad so the stream can be disposed, and it is frozen so the
        // render thread may use it.
        async Task<BitmapSource> Load(string path)
        {
            using var png = new MemoryStream();
            await encoder.ProcessAsync("image.convert", path, png, new ImageOptions { Format = ImageOutputFormat.Png }, _ => { }, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested(); png.Position = 0; var frame = BitmapDecoder.Create(png, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0]; frame.Freeze(); return frame;
        }
    }
}
