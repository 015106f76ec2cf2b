/*
 * Stacks 2 to 20 local images vertically into one picture of the chosen width and writes it as PNG
 * or JPEG without replacing an existing file. ProcessCore first opens and path-checks every
 * source, and keeps those read streams open until the end. It then decodes and scales each image
 * to a Bgra32 tile, blends the tiles over white into one buffer with white gaps, and encodes to a
 * temporary file that is moved to the output at the end. CreatePreviewAsync runs the same pipeline
 * into a private temp folder and returns a frozen, downscaled copy. LoadThumbnailAsync reuses the
 * same source checks for small list images.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32.SafeHandles;
using Belsarel.Rentalor.Core;
using Belsarel.Rentalor.Imaging;

namespace Belsarel.Rentalor.DocumentPhotos;

/// <summary>A rögzített dokumentumcella-elrendezés helyi, atomikus soros összefűzése.</summary>
public sealed class DocumentPhotoProcessor : IImageGroupProcessor
{
    public const string ToolId = "image.document_stack";

    /// <summary>
    /// Used by VerifyPath to read the path Windows resolved for an open handle; with flags 0 the
    /// result is a normalized DOS path carrying a \\?\ prefix.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandleW(SafeFileHandle handle, StringBuilder path, uint size, uint flags);

    public bool CanProcess(string toolId) => toolId == ToolId;
    public string GetOutputSuffix(string toolId, GroupImageOptions options) => options.Format switch
    {
        ImageOutputFormat.Png => ".png",
        ImageOutputFormat.Jpeg => ".jpg",
        _ => throw new UserOperationException("PNG vagy JPEG kimenetet válassz."),
    };

    /// <summary>
    /// All ranges are inclusive. Columns, CellHeight and CropFill must keep the values 3, 300 and
    /// false, because this layout does not use them and any other value is rejected instead of
    /// silently ignored.
    /// </summary>
    public static void ValidateOptions(GroupImageOptions options)
    {
        if (options.CellWidth is < 32 or > 4000 || options.Gap is < 0 or > 200 ||
            options.Quality is < 1 or > 100 || options.Format is not (ImageOutputFormat.Png or ImageOutputFormat.Jpeg))
            throw new UserOperationException("32–4000 px közös szélesség, 0–200 px térköz, 1–100 JPEG-minőség és PNG/JPEG kimenet szükséges.");
        if (options.Columns != 3 || options.CellHeight != 300 || options.CropFill)
            throw new UserOperationException("A dokumentumfotók függőleges összefűzése nem használ oszlopot, rögzített cellamagasságot vagy képkivágást.");
    }

    /// <summary>
    /// This method is not async, so validation and the 2–20 count check throw directly to the
    /// caller instead of through the returned task.
    /// </summary>
    public Task ProcessAsync(string toolId, IReadOnlyList<string> paths, string outputPath,
                             GroupImageOptions options, Action<double> progress, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        ValidateOptions(options);
        if (!CanProcess(toolId) || paths.Count is < 2 or > 20)
            throw new UserOperationException("2–20 dokumentumfotó szükséges.");
        // Takes a snapshot of the list and a shallow copy of the options record, so the background
        // work does not see later changes the caller makes to the list.
        var snapshot = paths.ToArray();
        var settings = options with { };
        return Task.Run(() => ProcessCore(snapshot, outputPath, settings, progress, token), token);
    }

    private static async Task ProcessCore(string[] paths, string outputPath, GroupImageOptions options,
                                          Action<double> progress, CancellationToken token)
    {
        // Passing false checks only the parent folders for reparse points. This existence test
        // fails early, but the final guard against overwriting is the File.Move below.
        string output = LocalPath(outputPath, false);
        if (File.Exists(output) || Directory.Exists(output)) throw new UserOperationException("A kimenet már létezik; nem írjuk felül.");
        // The source streams stay open until the finally block; FileShare.Read stops other handles
        // from writing or deleting the sources during the run.
        var streams = new List<FileStream>();
        var tiles = new List<(byte[] Pixels, int Height)>();
        string? temporary = null;
        try
        {
            long total = 0;
            // The height starts as the total gap space, for example 4 images with a gap of 10 give
            // 30 px.
            int height = checked((paths.Length - 1) * options.Gap);
            int width = options.CellWidth;
            foreach (string path in paths)
            {
                token.ThrowIfCancellationRequested();
                var stream = OpenSource(path);
                streams.Add(stream);
                total += stream.Length;
                // This caps the running total of all sources at 200 MiB; OpenSource already caps
                // each single file.
                if (total > 209715200L) throw new UserOperationException("A dokumentumfotók összesen legfeljebb 200 MiB méretűek lehetnek.");
            }
            for (int source = 0; source < paths.Length; source++)
            {
                token.ThrowIfCancellationRequested();
                using var converted = new MemoryStream();
                // Decodes by path through the convert tool into an in-memory PNG, which WPF then
                // decodes; the stream held from the first loop only keeps the file locked.
                await new WicImageProcessor().ProcessAsync("image.convert", paths[source], converted,
                    new ImageOptions { Format = ImageOutputFormat.Png }, _ => { }, token).ConfigureAwait(false);
                converted.Position = 0;
                BitmapFrame frame = BitmapDecoder.Create(converted, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
                // Keeps the aspect ratio at the common width, for example 3000×4000 at width 1200
                // gives 1600. Math.Max stops a very wide image from rounding to 0 rows, for
                // example 10000×3 at width 32.
                int tileHeight = Math.Max(1, checked((int)Math.Round(frame.PixelHeight * (double)width / frame.PixelWidth, MidpointRounding.AwayFromZero)));
                height = checked(height + tileHeight);
                // Checked after each tile, so an oversized job fails before more images are
                // scaled; at width 4000 the total height may reach 10000.
                if ((long)width * height > 40000000L) throw new UserOperationException("Az összefűzött kép meghaladná a 40 megapixelt. Csökkentsd a szélességet vagy a képek számát.");
                // Separate X and Y factors aim at exact pixel sizes; the next check rejects any
                // rounding drift, because the copy and blend loops assume width × tileHeight.
                BitmapSource scaled = new TransformedBitmap(frame, new ScaleTransform((double)width / frame.PixelWidth, (double)tileHeight / frame.PixelHeight));
                if (scaled.PixelWidth != width || scaled.PixelHeight != tileHeight) throw new UserOperationException("A kép arányos átméretezése nem adott pontos képpontméretet.");
                // Bgra32 gives 4 bytes per pixel with alpha at offset 3, which the blend loop
                // relies on.
                scaled = new FormatConvertedBitmap(scaled, PixelFormats.Bgra32, null, 0);
                byte[] pixels = new byte[checked(width * tileHeight * 4)];
                scaled.CopyPixels(pixels, width * 4, 0);
                token.ThrowIfCancellationRequested();
                tiles.Add((pixels, tileHeight));
                // Decoding fills progress from 5 to 65, for example 20 after the first of 4
                // images.
                progress(5d + 60d * (source + 1) / paths.Length);
            }
            byte[] composite = new byte[checked(width * height * 4)];
            // The white fill makes the gaps white. The loop below never writes alpha bytes, so the
            // whole result stays opaque.
            Array.Fill(composite, (byte)255);
            int top = 0;
            foreach ((byte[] pixels, int tileHeight) in tiles)
            {
                for (int y = 0; y < tileHeight; y++)
                {
                    token.ThrowIfCancellationRequested();
                    int sourceOffset = y * width * 4, target = (top + y) * width * 4;
                    for (int x = 0; x < width; x++)
                    {
                        byte alpha = pixels[sourceOffset + 3];
                        for (int channel = 0; channel < 3; channel++)
                            composite[target + channel] = (byte)((pixels[sourceOffset + channel] * alpha + 255 * (255 - alpha) + 127) / 255);
                        sourceOffset += 4; target += 4;
                    }
                }
                // Moves past the tile and the gap, leaving the gap rows white.
                top += tileHeight + options.Gap;
            }
            progress(85);
            token.ThrowIfCancellationRequested();
            BitmapSource image = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, composite, width * 4);
            BitmapEncoder encoder = options.Format == ImageOutputFormat.Png ? new PngBitmapEncoder() : new JpegBitmapEncoder { QualityLevel = options.Quality };
            encoder.Frames.Add(BitmapFrame.Create(image));
            string directory = Path.GetDirectoryName(output)!;
            // The temp file sits in the output folder, so the final move stays on the same volume;
            // the random name and CreateNew keep it from reusing an existing file.
            temporary = Path.Combine(directory, $".document-photos-{Guid.NewGuid():N}.tmp");
            using (var saved = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // Confirms the new handle really points at the intended temp path before any data
                // is written.
                VerifyPath(saved.SafeFileHandle, temporary);
                encoder.Save(saved);
                // Flush(true) pushes the encoded data to disk before the file is moved into place.
                saved.Flush(true);
            }
            progress(99);
            token.ThrowIfCancellationRequested();
            // If the output appeared after the earlier check, this throws and the finally block
            // removes the temp file.
            File.Move(temporary, output, overwrite: false);
        }
        finally
        {
            // After a successful move the temp path no longer exists, so only files left by a
            // failed run are deleted.
            if (temporary is not null && File.Exists(temporary)) File.Delete(temporary);
            foreach (var stream in streams) stream.Dispose();
        }
    }

    /// <summary>
    /// The returned width, height and byte count describe the full stitched file, while the image
    /// is capped at 1600 px on each side.
    /// </summary>
    public async Task<DocumentPhotoPreview> CreatePreviewAsync(IReadOnlyList<string> paths, GroupImageOptions options, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        ValidateOptions(options);
        // A fresh folder per call means the output-exists check in ProcessCore cannot collide;
        // this temp location must also pass the LocalPath checks.
        string directory = Path.Combine(Path.GetTempPath(), "Belsarel-DocumentPhotos-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        string output = Path.Combine(directory, "preview" + GetOutputSuffix(ToolId, options));
        try
        {
            await ProcessAsync(ToolId, paths, output, options, _ => { }, token).ConfigureAwait(false);
            return await Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();
                using var stream = new FileStream(output, FileMode.Open, FileAccess.Read, FileShare.Read);
                BitmapFrame source = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
                int width = source.PixelWidth, height = source.PixelHeight;
                // For example, 1200×6000 gives min(1, 1.33, 0.267) = 0.267, so about 320×1600;
                // smaller images are never enlarged.
                double scale = Math.Min(1d, Math.Min(1600d / width, 1600d / height));
                BitmapSource scaled = scale >= 1 ? source : new TransformedBitmap(source, new ScaleTransform(scale, scale));
                var converted = new FormatConvertedBitmap(scaled, PixelFormats.Bgra32, null, 0);
                byte[] pixels = new byte[converted.PixelWidth * converted.PixelHeight * 4];
                converted.CopyPixels(pixels, converted.PixelWidth * 4, 0);
                // Copying the pixels into a new bitmap detaches it from the decoder and the
                // stream; freezing lets other threads, such as the UI thread, use it.
                BitmapSource image = BitmapSource.Create(converted.PixelWidth, converted.PixelHeight, 96, 96, PixelFormats.Bgra32, null, pixels, converted.PixelWidth * 4);
                image.Freeze();
                token.ThrowIfCancellationRequested();
                return new DocumentPhotoPreview(image, width, height, stream.Length);
            }, token).ConfigureAwait(false);
        }
        finally
        {
            if (File.Exists(output)) File.Delete(output);
            // A non-recursive delete, so the folder must already be empty, which the line above
            // ensures when the preview was written.
            Directory.Delete(directory);
        }
    }

    /// <summary>
    /// The lease applies OpenSource's path and size checks and keeps the file locked while it is
    /// resized to fit 160×160 without upscaling.
    /// </summary>
    public static Task<BitmapSource> LoadThumbnailAsync(string path, CancellationToken token = default) => Task.Run(async () =>
    {
        using FileStream lease = OpenSource(path);
        using var png = new MemoryStream();
        await new WicImageProcessor().ProcessAsync("image.resize", path, png,
            new ImageOptions { Format = ImageOutputFormat.Png, MaxWidth = 160, MaxHeight = 160, AllowUpscale = false }, _ => { }, token).ConfigureAwait(false);
        png.Position = 0;
        var frame = BitmapDecoder.Create(png, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        frame.Freeze();
        token.ThrowIfCancellationRequested();
        return (BitmapSource)frame;
    }, token);

    /// <summary>
    /// Returns an open read stream only after the path checks, the handle-path check and a size
    /// check of 1 byte to 200 MiB; on failure the stream is disposed before rethrowing.
    /// </summary>
    private static FileStream OpenSource(string path)
    {
        string local = LocalPath(path, true);
        var stream = new FileStream(local, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            VerifyPath(stream.SafeFileHandle, local);
            long size = stream.Length;
            if (size <= 0 || size > 209715200L) throw new UserOperationException("A forráskép üres vagy meghaladja a 200 MiB korlátot.");
            return stream;
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// With source true the walk starts at the file itself, otherwise at its parent folder.
    /// </summary>
    private static string LocalPath(string path, bool source)
    {
        if (string.IsNullOrWhiteSpace(path)
            || !Path.IsPathFullyQualified(path)
            || path.Any(char.IsControl))
            throw new UserOperationException("Teljes helyi elérési út szükséges.");
        string fullPath = Path.GetFullPath(path);
        // Rejects UNC paths, any colon after the drive letter (such as alternate data streams) and
        // drives reported as network drives.
        if (fullPath.StartsWith(@"\\", StringComparison.Ordinal)
            || fullPath.AsSpan(2).Contains(':')
            || new DriveInfo(Path.GetPathRoot(fullPath)!).DriveType == DriveType.Network)
            throw new UserOperationException("Hálózati út és alternatív adatfolyam nem támogatott.");
        string? folder = source ? fullPath : Path.GetDirectoryName(fullPath);
        while (folder is not null)
        {
            // Checks every ancestor up to the root. File.GetAttributes throws if a folder is
            // missing, so an output's parent folder must already exist.
            if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0)
                throw new UserOperationException("Hivatkozás vagy átirányított mappa helyett az eredeti helyi képet válaszd.");
            folder = Path.GetDirectoryName(folder);
        }
        return fullPath;
    }

    private static void VerifyPath(SafeFileHandle handle, string expected)
    {
        // If the buffer is too small, the API returns the size it needs, so length >= capacity
        // means the path did not fit.
        var finalPath = new StringBuilder(32768);
        uint length = GetFinalPathNameByHandleW(handle, finalPath, (uint)finalPath.Capacity, 0);
        string actual = finalPath.ToString();
        // Removing the \\?\ prefix lets the handle's path be compared with the GetFullPath form,
        // ignoring case.
        if (actual.StartsWith(@"\\?\", StringComparison.Ordinal)) actual = actual[4..];
        if (length == 0 || length >= finalPath.Capacity || !actual.Equals(expected, StringComparison.OrdinalIgnoreCase))
            throw new UserOperationException("A fájl tényleges útvonala nem ellenőrizhető.");
    }
}
