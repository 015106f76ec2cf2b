/*
 * Applies one scan fix with Magick.NET: deskew, despeckle, +10% brightness or +15% contrast. The
 * source is first normalized to PNG by the WIC processor. The image is then loaded, flattened onto
 * white with alpha turned off, edited and stripped. Next it is written to a temporary PNG, which
 * the convert tool re-encodes into the requested format. The limits are 200 MiB on the file and 40
 * megapixels before and after the edit.
 */
using ImageMagick;
using Belsarel.Rentalor.Core;
namespace Belsarel.Rentalor.Imaging;

public sealed class ScanImageProcessor : IFileProcessor
{
    private readonly WicImageProcessor encoder = new(null);
    public bool CanProcess(string id) => id is "image.deskew" or "image.denoise" or "image.brighten" or "image.contrast";
    public string GetOutputSuffix(string id, ImageOptions options) => encoder.GetOutputSuffix("image.convert", options);

    public async Task ProcessAsync(string id, string sourcePath, Stream output, ImageOptions options, Action<double> progress, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!CanProcess(id)) throw new UserOperationException("Ismeretlen képjavítás.");
        // Held open with read-only sharing. 209,715,200 bytes is 200 × 1024 × 1024.
        using var lease = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (lease.Length > 209_715_200L) throw new UserOperationException("A kép legfeljebb 200 MiB lehet.");
        using var normalized = new MemoryStream(); await encoder.ProcessAsync("image.convert", sourcePath, normalized, new ImageOptions { Format = ImageOutputFormat.Png }, _ => { }, token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested(); normalized.Position = 0; progress(25); using var image = new MagickImage(normalized, MagickFormat.Png);
        // Transparent areas become white, and the image gets no alpha channel.
        image.BackgroundColor = MagickColors.White; image.Alpha(AlphaAction.Remove); image.Alpha(AlphaAction.Off);
        // The ulong product cannot overflow.
        if ((ulong)image.Width * image.Height > 40_000_000UL) throw new UserOperationException("A kép legfeljebb 40 megapixeles lehet.");
        switch (id)
        {
            case "image.deskew":
                // The angle is measured on a clone shrunk to fit 1024×1024, and only larger images
                // are shrunk. The full image is the one rotated.
                using (var analysis = image.Clone())
                {
                    analysis.Resize(new MagickGeometry(1024, 1024) { Greater = true });
                    var angle = analysis.Deskew(new Percentage(40));
                    // A bad angle aborts the job before any output is written.
                    if (!double.IsFinite(angle) || Math.Abs(angle) > 10)
                        throw new UserOperationException("Csak legfeljebb 10 fokos szkennelési ferdeség javítható. A kép nem módosult.");
                    var radians = Math.Abs(angle) * Math.PI / 180;
                    // These are the rotated bounds plus 4 px. For 3000×2000 at 5°, the result is
                    // 3167×2258.
                    var rotatedWidth = Math.Ceiling(image.Width * Math.Cos(radians) + image.Height * Math.Sin(radians)) + 4;
                    var rotatedHeight = Math.Ceiling(image.Height * Math.Cos(radians) + image.Width * Math.Sin(radians)) + 4;
                    if (rotatedWidth * rotatedHeight > 40_000_000d) throw new UserOperationException("A kiegyenesített kép meghaladná a 40 megapixelt.");
                    // Angles under 0.05° leave the pixels as they are.
                    token.ThrowIfCancellationRequested(); if (Math.Abs(angle) >= .05) image.Rotate(angle);
                }
                break;
            case "image.denoise": image.Despeckle(); break;
            case "image.brighten": image.BrightnessContrast(new Percentage(10), new Percentage(0)); break;
            case "image.contrast": image.BrightnessContrast(new Percentage(0), new Percentage(15)); break;
        }
        token.ThrowIfCancellationRequested(); progress(65);
        // The size is checked again because rotation enlarges the canvas.
        if ((ulong)image.Width * image.Height > 40_000_000UL) throw new UserOperationException("A kimenet meghaladja a 40 megapixelt.");
        image.Strip();
        // A unique folder is used and then deleted in the finally block.
        var directory = Path.Combine(Path.GetTempPath(), "rentalor-scan-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "image.png");
        try
        {
            image.Write(path, MagickFormat.Png); token.ThrowIfCancellationRequested();
            // Convert progress 0–100 maps to 65–99.
            await encoder.ProcessAsync("image.convert", path, output, options, v => progress(65 + v * .34), token).ConfigureAwait(false);
        }
        finally { if (File.Exists(path)) File.Delete(path); Directory.Delete(directory); }
    }
}
