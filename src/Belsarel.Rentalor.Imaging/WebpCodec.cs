/*
 * Bridges WebP and WPF bitmaps through SkiaSharp, copying raw BGRA bytes both ways. IsWebp sniffs
 * the header. Read decodes one still frame into unpremultiplied sRGB BGRA and returns the encoded
 * origin. Save converts any source to Bgra32 and encodes it lossy or lossless.
 */
using System.Runtime.InteropServices;
using SkiaSharp;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Belsarel.Rentalor.Core;
namespace Belsarel.Rentalor.Imaging;

internal static class WebpCodec
{
    public static bool IsWebp(Stream input)
    {
        // The header is "RIFF", a 4-byte size, then "WEBP". The stream is rewound afterwards, so
        // it must be seekable.
        Span<byte> header = stackalloc byte[12];
        var count = input.Read(header);
        input.Position = 0;
        return count == 12 && header[..4].SequenceEqual("RIFF"u8) && header[8..].SequenceEqual("WEBP"u8);
    }

    public static (BitmapSource Source, int Orientation) Read(Stream input, CancellationToken token)
    {
        if (input.Length > 200_000_000L) throw new UserOperationException("A WebP fájl meghaladja a 200 MB-os korlátot.");
        token.ThrowIfCancellationRequested();
        // False means that disposing the Skia stream leaves the caller's stream open.
        using var managed = new SKManagedStream(input, false); using var codec = SKCodec.Create(managed);
        if (codec == null || codec.EncodedFormat != SKEncodedImageFormat.Webp) throw new UserOperationException("A WebP kép sérült vagy nem olvasható.");
        // Animated files are refused rather than cut down to their first frame.
        if (codec.FrameCount > 1) throw new UserOperationException("Az animált WebP még nem alakítható át. A képkockák megőrzése érdekében nem készült kimenet.");
        var width = codec.Info.Width; var height = codec.Info.Height;
        // The check runs before any allocation. At 40 MP the buffer is 160,000,000 bytes, which
        // fits an int.
        if (width < 1 || height < 1 || (long)width * height > 40_000_000L) throw new UserOperationException("A kép mérete meghaladja a 40 megapixeles biztonsági korlátot.");
        using var colorSpace = SKColorSpace.CreateSrgb();
        // Unpremultiplied BGRA matches WPF's Bgra32, so the bytes can be handed over unchanged.
        using var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul, colorSpace));
        if (codec.GetPixels(bitmap.Info, bitmap.GetPixels()) != SKCodecResult.Success) throw new UserOperationException("A WebP kép hiányos vagy sérült.");
        token.ThrowIfCancellationRequested();
        var bytes = new byte[checked(width * height * 4)];
        Marshal.Copy(bitmap.GetPixels(), bytes, 0, bytes.Length);
        // The origin is returned as its number, and Decode treats values outside 1–8 as 1.
        return (BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, bytes, width * 4), (int)codec.EncodedOrigin);
    }

    public static void Save(BitmapSource source, Stream output, ImageOptions options, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Any pixel format becomes Bgra32, matching the unpremultiplied Bgra8888 bitmap below.
        var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        var bytes = new byte[checked(source.PixelWidth * source.PixelHeight * 4)];
        converted.CopyPixels(bytes, source.PixelWidth * 4, 0);
        using var bitmap = new SKBitmap(new SKImageInfo(source.PixelWidth, source.PixelHeight, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        Marshal.Copy(bytes,0,bitmap.GetPixels(),bytes.Length);
        using var pixels = bitmap.PeekPixels();
        // Lossless passes a fixed 75; lossy passes the user's 1–100 quality.
        var encoderOptions = new SKWebpEncoderOptions(options.WebpLossless ? SKWebpEncoderCompression.Lossless : SKWebpEncoderCompression.Lossy,
            options.WebpLossless ? 75 : options.Quality);
        using var data = pixels.Encode(encoderOptions); if (data == null) throw new UserOperationException("A WebP kép mentése nem sikerült.");
        // Output is written only after encoding succeeds.
        token.ThrowIfCancellationRequested(); data.SaveTo(output);
    }
}
