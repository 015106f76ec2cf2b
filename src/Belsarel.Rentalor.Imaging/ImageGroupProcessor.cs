/*
 * Lays out 1 to 100 images in equal cells on a white background and saves the result as PNG or
 * JPEG, adding file-name captions for the contact sheet. Collages that carry a studio plan are
 * handed to CollageStudioProcessor instead. After validating the options and the output size, it
 * opens every input with read sharing, converts each one to PNG through WicImageProcessor and
 * decodes it, keeping running totals of bytes and pixels. Drawing and encoding run on a dedicated
 * STA thread that reports back through a TaskCompletionSource. The bytes are then written to a
 * staging file that is moved to the requested path.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Belsarel.Rentalor.Core;
namespace Belsarel.Rentalor.Imaging;

/// <summary>
/// Kollázst vagy képrácsot készít. Ha az Intelligens szerkesztő terve rendelkezésre áll, a kollázst a stúdió-feldolgozó készíti, egyébként egyszerű rácsot rajzolunk.
/// </summary>
public sealed class ImageGroupProcessor : IImageGroupProcessor
{
    /// <summary>Igaz a támogatott gyűjtő azonosítókra.</summary>
    public bool CanProcess(string id) => id is "image.collage" or "image.contact_sheet";
    /// <summary>Kiterjesztést ad vissza a kért formátumhoz, más érték esetén hibát ad.</summary>
    public string GetOutputSuffix(string id, GroupImageOptions options) => options.Format switch { ImageOutputFormat.Png => ".png", ImageOutputFormat.Jpeg => ".jpg", _ => throw new UserOperationException("PNG vagy JPEG választható.") };
    /// <summary>
    /// Rácsot készít: a megadott oszlopszám szerint cellákba rendezi a képeket közös fehér háttéren, képrács esetén fájlnév-felirattal.
    /// </summary>
    public async Task ProcessAsync(string id, IReadOnlyList<string> paths, string temporaryOutputPath, GroupImageOptions options, Action<double> progress, CancellationToken token)
    {
        // Intelligens szerkesztési terv esetén a kollázst a stúdió-feldolgozó készíti el.
        if (id == "image.collage" && options.StudioPlan is not null) { await new CollageStudioProcessor().ProcessAsync(id, paths, temporaryOutputPath, options, progress, token).ConfigureAwait(false); return; }
        token.ThrowIfCancellationRequested();
        if (!CanProcess(id) || paths.Count is < 1 or > 100 || options.Columns is < 1 or > 10 || options.CellWidth is < 32 or > 4000 || options.CellHeight is < 32 or > 4000 || options.Gap is < 0 or > 200 || options.Quality is < 1 or > 100) throw new UserOperationException("1–100 kép, 1–10 oszlop, 32–4000 képpontos cellák és 0–200 képpontos térköz szükséges.");
        GetOutputSuffix(id, options); // csak PNG vagy JPEG érvényes
        // Columns never exceed the image count, and rows round up. Example: 7 images in 3 columns
        // give (7 + 2) / 3 = 3 rows. Each contact-sheet row gains 28 pixels for its caption.
        var columns = Math.Min(options.Columns, paths.Count); var rows = (paths.Count + columns - 1) / columns; var caption = id == "image.contact_sheet" ? 28 : 0;
        // A gap surrounds every cell, including the outer edges. Example: 3 columns of 200 pixels
        // with a 10-pixel gap give 600 + 4 × 10 = 640 pixels. The checked arithmetic throws on
        // overflow.
        var width = checked(columns * options.CellWidth + (columns + 1) * options.Gap); var height = checked(rows * (options.CellHeight + caption) + (rows + 1) * options.Gap);
        if ((long)width * height > 40_000_000) throw new UserOperationException("A kimenet legfeljebb 40 megapixel lehet.");
        var leases = new List<FileStream>(); var images = new List<BitmapSource>();
        try
        {
            // Every input is opened before any decoding starts, and all stay open until the outer
            // finally. The running byte total stops at the first file that pushes it past 200 MiB.
            long inputBytes=0; long pixels=0; foreach (var path in paths) { token.ThrowIfCancellationRequested(); var lease=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read); leases.Add(lease); inputBytes+=lease.Length; if(inputBytes>209_715_200L) throw new UserOperationException("A bemenetek összesen legfeljebb 200 MiB méretűek lehetnek.");}
            var converter = new WicImageProcessor(null);
            // OnLoad decoding copies the pixels out, so the PNG stream can be disposed. Freeze
            // lets the frame be drawn on the render thread. Progress runs from 5 to 60; with 4
            // images, the second one reports 5 + 2 × 55 / 4 = 32.5.
            foreach (var path in paths) { using var png = new MemoryStream(); await converter.ProcessAsync("image.convert", path, png, new ImageOptions { Format = ImageOutputFormat.Png }, _ => { }, token).ConfigureAwait(false); png.Position = 0; var frame = BitmapDecoder.Create(png, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0]; pixels += (long)frame.PixelWidth * frame.PixelHeight; if (pixels > 80_000_000) throw new UserOperationException("A bemeneti képek összesen legfeljebb 80 megapixelesek lehetnek."); frame.Freeze(); images.Add(frame); progress(5 + images.Count * 55.0 / paths.Count); }
            // Asynchronous continuations keep the awaiting code from resuming on the render thread
            // when it sets the result.
            var result = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The WPF drawing and encoding types are used on this thread, which is set to STA
            // before it starts. Any exception, cancellation included, reaches the awaiting caller
            // through SetException.
            var thread = new Thread(() =>
            {
                try
                {
                    var visual = new DrawingVisual();
                    using (var drawing = visual.RenderOpen())
                    {
                        drawing.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
                        for (var index = 0; index < images.Count; index++)
                        {
                            token.ThrowIfCancellationRequested();
                            // Images fill cells row by row. Example: with 3 columns, index 4 is
                            // column 1 of row 1, so x = Gap + 1 × (CellWidth + Gap).
                            var image = images[index]; var x = options.Gap + (index % columns) * (options.CellWidth + options.Gap); var y = options.Gap + (index / columns) * (options.CellHeight + caption + options.Gap);
                            var cell = new Rect(x, y, options.CellWidth, options.CellHeight);
                            // Crop-fill uses the larger ratio, so the image covers the whole cell
                            // and overflows it on one axis. Otherwise the smaller ratio fits it
                            // entirely inside the cell. Contact sheets always fit.
                            var scale = id == "image.collage" && options.CropFill ? Math.Max(options.CellWidth / (double)image.PixelWidth, options.CellHeight / (double)image.PixelHeight) : Math.Min(options.CellWidth / (double)image.PixelWidth, options.CellHeight / (double)image.PixelHeight);
                            var drawW = image.PixelWidth * scale;
                            var drawH = image.PixelHeight * scale;
                            drawing.PushClip(new RectangleGeometry(cell));
                            // The image is centred in its cell. In crop-fill the offset goes
                            // negative, and the clip pushed above trims the overflow.
                            drawing.DrawImage(image, new Rect(x + (options.CellWidth - drawW) / 2, y + (options.CellHeight - drawH) / 2, drawW, drawH));
                            drawing.Pop();
                            // The caption band is clipped separately. Text starts 4 pixels below
                            // the cell and is limited to 24 pixels high, with an ellipsis when a
                            // name is too wide.
                            if (caption > 0) { drawing.PushClip(new RectangleGeometry(new Rect(x, y + options.CellHeight, options.CellWidth, caption))); var text = new FormattedText(Path.GetFileName(paths[index]), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 12, Brushes.Black, 1) { MaxTextWidth = options.CellWidth, MaxTextHeight = caption - 4, Trimming = TextTrimming.CharacterEllipsis }; drawing.DrawText(text, new Point(x, y + options.CellHeight + 4)); drawing.Pop(); }
                        }
                    }
                    // At 96 DPI one drawing unit equals one pixel, so the layout coordinates map
                    // directly to the bitmap.
                    var target=new RenderTargetBitmap(width,height,96,96,PixelFormats.Pbgra32); target.Render(visual); token.ThrowIfCancellationRequested();
                    BitmapEncoder encoder = options.Format == ImageOutputFormat.Png ? new PngBitmapEncoder() : new JpegBitmapEncoder { QualityLevel = options.Quality }; encoder.Frames.Add(BitmapFrame.Create(target)); using var final = new MemoryStream(); encoder.Save(final); result.SetResult(final.ToArray());
                }
                catch (Exception exception) { result.SetException(exception); }
            }) { IsBackground = true,Name = "BELSAREL képrács" }; thread.SetApartmentState(ApartmentState.STA); thread.Start(); var bytes = await result.Task.ConfigureAwait(false); token.ThrowIfCancellationRequested(); progress(95);
            // The staging name is unique and sits in the same directory as the requested output.
            var staging=Path.Combine(Path.GetDirectoryName(Path.GetFullPath(temporaryOutputPath))!,".imagegroup-"+Guid.NewGuid().ToString("N"));
            // The move does not overwrite, so an existing file at the output path raises an error.
            // The finally block removes the staging file whenever the move did not happen.
            try { await File.WriteAllBytesAsync(staging,bytes,token).ConfigureAwait(false); token.ThrowIfCancellationRequested(); File.Move(staging,temporaryOutputPath,false);}
            finally { if(File.Exists(staging)) File.Delete(staging); }
        }
        finally { foreach (var lease in leases) lease.Dispose(); }
    }
}
