using System.Buffers.Binary;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace Belsarel.Rentalor.Imaging;

/// <summary>
/// Elkészíti a szabványos ICO tárolót egyetlen bejegyzéssel, amelyben a kép PNG fájlként szerepel.
/// </summary>
internal static class IconWriter
{
    /// <summary>
    /// Négyzetre illeszti és menti egyetlen méret bejegyzését. Arányt és alakot nem torzít; szükség szerint ugyanannyival kicsinyít mindkét oldalon.
    /// </summary>
    public static void Save(BitmapSource source, Stream output, int size, CancellationToken token)
    {
        // Scale never exceeds 1, so smaller sources are centred unscaled on the square canvas, not
        // enlarged; e.g. 512x256 at size 64 gives scale 0.125 and 64x32.
        token.ThrowIfCancellationRequested();
        var scale = Math.Min(1.0, Math.Min(size / (double)source.PixelWidth, size / (double)source.PixelHeight));
        // Floor with a minimum of 1 keeps both sides within size and above zero, so the row
        // offsets below stay inside the canvas.
        var width = Math.Max(1, (int)Math.Floor(source.PixelWidth * scale));
        var height = Math.Max(1, (int)Math.Floor(source.PixelHeight * scale));
        BitmapSource image = source;
        if (width != source.PixelWidth || height != source.PixelHeight)
        {
            image = new TransformedBitmap(source, new ScaleTransform(width / (double)source.PixelWidth, height / (double)source.PixelHeight));
        }
        // The canvas starts all zero, which in Bgra32 is fully transparent, so the letterbox
        // margins stay see-through.
        var canvasBytes = new byte[size * size * 4];
        var row = new byte[width * 4];
        var converted = new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
        for (var y = 0; y < height; y++)
        {
            token.ThrowIfCancellationRequested();
            converted.CopyPixels(new Int32Rect(0, y, width, 1), row, width * 4, 0);
            // Offset centres the row: a 64x32 image on a 64 canvas starts at row (64-32)/2 = 16,
            // column 0, times 4 bytes per pixel.
            Buffer.BlockCopy(row, 0, canvasBytes, (((size - height) / 2 + y) * size + (size - width) / 2) * 4, row.Length);
        }
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(BitmapSource.Create(size, size, 96, 96, PixelFormats.Bgra32, null, canvasBytes, size * 4)));
        using var png = new MemoryStream();
        encoder.Save(png);
        token.ThrowIfCancellationRequested();
        using var writer = new BinaryWriter(output, System.Text.Encoding.UTF8, true);
        // ICONDIR: lefoglalt érték, ICO típus, egy bejegyzés.
        writer.Write((ushort)0); writer.Write((ushort)1); writer.Write((ushort)1);
        // ICONDIRENTRY: méretek, színsávok/bitmélység, tartalomméret és KÖZVETLEN eltolás 22-hez: 6 bájt fejléc + 16 bájt bejegyzés.
        writer.Write((byte)(size == 256 ? 0 : size)); writer.Write((byte)(size == 256 ? 0 : size)); writer.Write((byte)0); writer.Write((byte)0);
        // The offset 22 holds only because exactly one entry is written; more entries would shift
        // the image data.
        writer.Write((ushort)1); writer.Write((ushort)32); writer.Write(checked((uint)png.Length)); writer.Write(22U);
        png.Position = 0; png.CopyTo(output);
        token.ThrowIfCancellationRequested();
    }
}
