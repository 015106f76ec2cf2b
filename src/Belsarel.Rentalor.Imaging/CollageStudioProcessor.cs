/*
 * Renders a collage described by a CollageStudioPlan into PNG or JPEG bytes, either as a full-size
 * export written to disk or as a size-limited preview. Both paths go through RenderAsync. It holds
 * and hashes every source against the plan, converts each source to PNG through WicImageProcessor,
 * then decodes and freezes the frames. A dedicated STA thread then runs Draw onto a DrawingVisual
 * and encodes the result.
 */
using Belsarel.Rentalor.Core;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Belsarel.Rentalor.Imaging;

public sealed class CollageStudioProcessor : IImageGroupProcessor
{
    public bool CanProcess(string toolId) => toolId == "image.collage";

    public string GetOutputSuffix(string toolId, GroupImageOptions options)
    {
        if (!CanProcess(toolId) || options.StudioPlan is null)
            throw new UserOperationException("A kollázs szerkesztési terve hiányzik.");

        return options.Format switch
        {
            ImageOutputFormat.Png => ".png",
            ImageOutputFormat.Jpeg => ".jpg",
            _ => throw new UserOperationException("A kollázs PNG vagy JPEG lehet."),
        };
    }

    public async Task ProcessAsync(
        string toolId,
        IReadOnlyList<string> paths,
        string temporaryOutputPath,
        GroupImageOptions options,
        Action<double> progress,
        CancellationToken token)
    {
        // Called only for its checks, since the suffix is discarded; the null-forgiving plan
        // access below relies on it having thrown for a missing plan.
        GetOutputSuffix(toolId, options);
        var plan = options.StudioPlan!;

        var bytes = await RenderAsync(paths, plan, options.Format, options.Quality, null, progress, token).ConfigureAwait(false);

        token.ThrowIfCancellationRequested();
        var directory = Path.GetDirectoryName(Path.GetFullPath(temporaryOutputPath))!;
        Directory.CreateDirectory(directory);
        // The staging file sits beside the target so the move stays in one directory; the move
        // passes overwrite false, so an existing target makes it throw instead of being replaced.
        var staging = Path.Combine(directory, ".collage-" + Guid.NewGuid().ToString("N"));

        try
        {
            await File.WriteAllBytesAsync(staging, bytes, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            File.Move(staging, temporaryOutputPath, false);
        }
        finally
        {
            if (File.Exists(staging))
                File.Delete(staging);
        }
    }

    /// <summary>
    /// A preview always renders PNG at quality 100 and ignores progress; the requested side is
    /// clamped to 320..2000, so 100 becomes 320 and 5000 becomes 2000.
    /// </summary>
    public Task<byte[]> RenderPreviewAsync(
        IReadOnlyList<string> paths,
        CollageStudioPlan plan,
        int maximumSide,
        CancellationToken token = default) =>
        RenderAsync(paths, plan, ImageOutputFormat.Png, 100, Math.Clamp(maximumSide, 320, 2000), _ => { }, token);

    private static async Task<byte[]> RenderAsync(
        IReadOnlyList<string> paths,
        CollageStudioPlan plan,
        ImageOutputFormat format,
        int quality,
        int? maximumSide,
        Action<double> progress,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(plan);

        // The plan stores one hash per source in order, so a path list of another length cannot be
        // matched index by index.
        if (paths.Count != plan.SourceSha256s.Count || quality is < 1 or > 100 || format is not (ImageOutputFormat.Png or ImageOutputFormat.Jpeg))
            throw new UserOperationException("A kollázs forrásai vagy kimeneti beállításai nem egyeznek a tervvel.");

        // Each source stays open with FileShare.Read until the finally block, so no other writer
        // can open it between hashing and decoding.
        var leases = new List<FileStream>();
        var images = new List<BitmapSource>();

        try
        {
            long bytes = 0;
            long pixels = 0;
            for (var index = 0; index < paths.Count; index++)
            {
                token.ThrowIfCancellationRequested();
                var fullPath = Path.GetFullPath(paths[index]);
                var lease = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                leases.Add(lease);
                // checked turns an overflow into OverflowException instead of wrapping; the cap
                // applies to the running total, so three 80 MiB files fail on the third.
                bytes = checked(bytes + lease.Length);
                if (lease.Length <= 0 || bytes > 200L * 1024 * 1024)
                    throw new UserOperationException("A kollázs forrásképei összesen legfeljebb 200 MiB méretűek lehetnek.");

                var hash = Convert.ToHexString(await SHA256.HashDataAsync(lease, token).ConfigureAwait(false));
                lease.Position = 0;
                if (!string.Equals(hash, plan.SourceSha256s[index], StringComparison.OrdinalIgnoreCase))
                    throw new UserOperationException("Egy forráskép a kollázs betöltése óta megváltozott. Töltsd be újra.");
            }

            var converter = new WicImageProcessor(null);
            for (var index = 0; index < paths.Count; index++)
            {
                token.ThrowIfCancellationRequested();
                using var png = new MemoryStream();
                await converter.ProcessAsync(
                    "image.convert",
                    paths[index],
                    png,
                    new ImageOptions { Format = ImageOutputFormat.Png },
                    _ => { },
                    token).ConfigureAwait(false);

                png.Position = 0;
                // OnLoad copies the pixels during Create, so the frame stays usable after the
                // memory stream is disposed at the end of this iteration.
                var frame = BitmapDecoder.Create(png, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
                pixels = checked(pixels + ((long)frame.PixelWidth * frame.PixelHeight));
                // The limit counts all sources together: two 6000 by 7000 images give 84,000,000
                // pixels and are rejected.
                if (pixels > 80_000_000)
                    throw new UserOperationException("A kollázs forrásképei összesen legfeljebb 80 megapixelesek lehetnek.");

                // Freezing lets the render thread created below read the frame; an unfrozen bitmap
                // would be tied to this thread.
                frame.Freeze();
                images.Add(frame);
                progress(5 + ((images.Count * 55.0) / paths.Count));
            }

            // Only a preview limit shrinks the canvas, and Math.Min(1, ...) never enlarges it: a
            // 4000 by 3000 canvas with limit 1000 gives scale 0.25 and a 1000 by 750 bitmap.
            var scale = maximumSide is int limit ? Math.Min(1, limit / (double)Math.Max(plan.CanvasWidth, plan.CanvasHeight)) : 1;
            var width = Math.Max(1, (int)Math.Round(plan.CanvasWidth * scale));
            var height = Math.Max(1, (int)Math.Round(plan.CanvasHeight * scale));
            var completion = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            // WPF drawing and RenderTargetBitmap need an STA thread, which pool threads are not;
            // the outcome, result or exception, flows back through the completion source.
            var thread = new Thread(() =>
            {
                try
                {
                    token.ThrowIfCancellationRequested();
                    var visual = new DrawingVisual();
                    using (var dc = visual.RenderOpen())
                    {
                        dc.PushTransform(new ScaleTransform(scale, scale));
                        Draw(dc, images, plan, token);
                        dc.Pop();
                    }

                    var target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                    target.Render(visual);
                    token.ThrowIfCancellationRequested();
                    BitmapEncoder encoder = format == ImageOutputFormat.Jpeg
                        ? new JpegBitmapEncoder { QualityLevel = quality }
                        : new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(target));
                    using var output = new MemoryStream();
                    encoder.Save(output);
                    completion.SetResult(output.ToArray());
                }
                catch (Exception error)
                {
                    completion.SetException(error);
                }
            })
            {
                IsBackground = true,
                Name = "BELSAREL kollázs",
            };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();

            var result = await completion.Task.ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            progress(95);
            return result;
        }
        finally
        {
            foreach (var lease in leases)
                lease.Dispose();
        }
    }

    /// <summary>
    /// Paints in canvas units: background, optional title and subtitle, then one rotated, clipped,
    /// cover-fitted image per layout frame, with every Push matched by a Pop so each frame's
    /// rotation ends before the next.
    /// </summary>
    private static void Draw(DrawingContext dc, IReadOnlyList<BitmapSource> images, CollageStudioPlan plan, CancellationToken token)
    {
        var background = Brush(plan.BackgroundColor);
        var accent = Brush(plan.AccentColor);
        var text = Brush(plan.TextColor);
        dc.DrawRectangle(background, null, new Rect(0, 0, plan.CanvasWidth, plan.CanvasHeight));

        if (plan.Title.Length > 0)
        {
            // Title size follows canvas width within 28..72: a 1200-wide canvas gives 50, while a
            // 600-wide one gives 25, raised to 28; text wider than the margins ends in an
            // ellipsis.
            var title = Text(plan.Title, Math.Clamp(plan.CanvasWidth / 24.0, 28, 72), text, FontWeights.SemiBold, plan.CanvasWidth - (2 * plan.Margin));
            dc.DrawText(title, new Point(plan.Margin, plan.Margin * 0.65));
        }

        if (plan.Subtitle.Length > 0)
        {
            var subtitle = Text(plan.Subtitle, Math.Clamp(plan.CanvasWidth / 65.0, 14, 28), text, FontWeights.Normal, plan.CanvasWidth - (2 * plan.Margin));
            dc.PushOpacity(0.70);
            // The subtitle sits under the title line, if there is one, whose height is the same
            // clamped font size times 1.15.
            dc.DrawText(subtitle, new Point(plan.Margin, (plan.Margin * 0.65) + (plan.Title.Length > 0 ? Math.Clamp(plan.CanvasWidth / 24.0, 28, 72) * 1.15 : 0)));
            dc.Pop();
        }

        foreach (var frame in CollageLayout.Calculate(plan))
        {
            token.ThrowIfCancellationRequested();
            var bounds = new Rect(frame.Left, frame.Top, frame.Width, frame.Height);
            // Rotation is about the frame centre and stays in force for shadow, image, outline,
            // caption and perforations until the Pop at the end of the loop.
            dc.PushTransform(new RotateTransform(frame.RotationDegrees, bounds.Left + (bounds.Width / 2), bounds.Top + (bounds.Height / 2)));

            if (plan.Shadow)
            {
                dc.PushOpacity(0.23);
                // The shadow is the frame rectangle shifted 10 right and 12 down at 23 percent
                // black, drawn first so the frame covers all but its offset edge.
                dc.DrawRoundedRectangle(Brush("#000000"), null, new Rect(bounds.Left + 10, bounds.Top + 12, bounds.Width, bounds.Height), plan.CornerRadius, plan.CornerRadius);
                dc.Pop();
            }

            var caption = frame.CaptionBelow ? Math.Min(54.0, bounds.Height * 0.18) : 0;
            if (frame.CaptionBelow || plan.Frame)
                dc.DrawRoundedRectangle(frame.CaptionBelow ? Brushes.White : accent, null, bounds, plan.CornerRadius, plan.CornerRadius);

            // Captioned frames get a border of at least 8 units, plain framed ones use FrameWidth,
            // and otherwise the image fills the bounds.
            var inset = frame.CaptionBelow ? Math.Max(8, plan.FrameWidth) : (plan.Frame ? plan.FrameWidth : 0);
            var innerBounds = new Rect(
                bounds.Left + inset,
                bounds.Top + inset,
                Math.Max(1, bounds.Width - (2 * inset)),
                Math.Max(1, bounds.Height - (2 * inset) - caption));
            var clip = new RectangleGeometry(innerBounds, Math.Max(0, plan.CornerRadius - inset), Math.Max(0, plan.CornerRadius - inset));
            dc.PushClip(clip);

            var source = images[frame.SourceIndex];
            var transform = plan.Images[frame.SourceIndex];
            // Cover fit: the larger ratio makes the image fill the inner box on both axes. A 300
            // by 200 box and a 600 by 600 source give 0.5, so the image is 300 by 300 with 100
            // units of vertical travel.
            var baseScale = Math.Max(innerBounds.Width / source.PixelWidth, innerBounds.Height / source.PixelHeight);
            var scale = baseScale * transform.Zoom;
            var drawnWidth = source.PixelWidth * scale;
            var drawnHeight = source.PixelHeight * scale;
            var travelX = Math.Max(0, drawnWidth - innerBounds.Width);
            var travelY = Math.Max(0, drawnHeight - innerBounds.Height);
            // Pan moves the image across its overflow: with 100 travel, PanY 0 puts the top 50
            // above the box, 1 aligns the top edges, and -1 aligns the bottom edges.
            dc.DrawImage(source, new Rect(
                innerBounds.Left - (travelX / 2) + (transform.PanX * travelX / 2),
                innerBounds.Top - (travelY / 2) + (transform.PanY * travelY / 2),
                drawnWidth,
                drawnHeight));
            dc.Pop();

            if (plan.Frame && !frame.CaptionBelow)
                dc.DrawRoundedRectangle(null, new Pen(accent, plan.FrameWidth), bounds, plan.CornerRadius, plan.CornerRadius);

            if (frame.CaptionBelow && transform.Caption.Length > 0)
            {
                var label = Text(transform.Caption, Math.Clamp(plan.CanvasWidth / 95.0, 12, 22), Brush("#18262B"), FontWeights.Medium, bounds.Width - (2 * inset));
                dc.DrawText(label, new Point(bounds.Left + inset, bounds.Bottom - caption + 8));
            }

            if (plan.Template == CollageTemplate.FilmStrip)
            {
                // Hole size is 3.5 percent of frame height within 3..10, so a 200-high frame gets
                // 7-unit holes spaced 15.4 apart, starting 10 units in.
                var perforation = Math.Max(3.0, Math.Min(10.0, bounds.Height * 0.035));
                for (var x = bounds.Left + 10.0; x < bounds.Right - perforation; x += perforation * 2.2)
                {
                    dc.DrawRectangle(background, null, new Rect(x, bounds.Top + 5, perforation, perforation * 0.62));
                    dc.DrawRectangle(background, null, new Rect(x, bounds.Bottom - 5 - (perforation * 0.62), perforation, perforation * 0.62));
                }
            }

            dc.Pop();
        }
    }

    private static SolidColorBrush Brush(string color)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Uses pixelsPerDip 1 to match the 96 DPI target; MaxTextWidth stays at least 1 even when the
    /// margins exceed the width.
    /// </summary>
    private static FormattedText Text(string value, double size, Brush brush, FontWeight weight, double width)
    {
        return new FormattedText(
            value,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, weight, FontStretches.Normal),
            size,
            brush,
            1.0)
        {
            MaxTextWidth = Math.Max(1, width),
            Trimming = TextTrimming.CharacterEllipsis,
        };
    }
}
