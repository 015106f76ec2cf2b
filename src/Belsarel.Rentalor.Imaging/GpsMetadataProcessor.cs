/*
 * Removes GPS location data from a single JPEG, PNG or WebP image and re-encodes it in its source
 * format with ImageMagick. The output suffix comes from the source extension, which is why the
 * overload without a path always throws. ProcessAsync checks size and dimensions by pinging before
 * it decodes anything. It then strips GPS EXIF values, the XMP profile and exif:GPS attributes.
 * Finally it decodes its own output again and writes nothing if any GPS tag or XMP survives.
 */
using ImageMagick;
using Belsarel.Rentalor.Core;
using System.IO;
using System.Linq;

namespace Belsarel.Rentalor.Imaging;

public sealed class GpsMetadataProcessor : IFileProcessor
{
    public bool CanProcess(string id) => id == "privacy.image_gps";

    public string GetOutputSuffix(string id, ImageOptions options) =>
        throw new UserOperationException("A GPS-tisztításhoz a forrás formátuma szükséges.");

    public string GetOutputSuffix(string id, string sourcePath, ImageOptions options)
    {
        if (!CanProcess(id))
            throw new UserOperationException("Ismeretlen metaadateszköz.");

        // The extension is lower-cased first, so .JPEG maps to .jpg; TIFF and every other
        // extension throw.
        return Path.GetExtension(sourcePath).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => ".jpg",
            ".png" => ".png",
            ".webp" => ".webp",
            ".tif" or ".tiff" => throw new UserOperationException("A TIFF szelektív GPS-tisztítása még nem támogatott, mert a többi metaadat megőrzése nem igazolt."),
            _ => throw new UserOperationException("JPEG, PNG vagy WebP kép szükséges."),
        };
    }

    public async Task ProcessAsync(string id, string sourcePath, Stream output, ImageOptions options, Action<double> progress, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var suffix = GetOutputSuffix(id, sourcePath, options);
        var format = suffix switch
        {
            ".jpg" => MagickFormat.Jpeg,
            ".png" => MagickFormat.Png,
            _ => MagickFormat.WebP,
        };

        using var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        var length = source.Length;
        if (length <= 0 || length > 200L * 1024 * 1024)
            throw new UserOperationException("A kép legfeljebb 200 MiB lehet.");

        var readSettings = new MagickReadSettings { Format = format };
        using var images = new MagickImageCollection();
        // Ping reads only headers, so frame count, bit depth and pixel count are checked before
        // pixel data is decoded; the ulong product cannot overflow.
        images.Ping(source, readSettings);
        if (images.Count != 1 || images[0].Depth > 8 || ((ulong)images[0].Width * images[0].Height) > 40_000_000)
            throw new UserOperationException("Egyetlen, legfeljebb 8 bites és 40 megapixeles kép szükséges.");

        source.Position = 0;
        token.ThrowIfCancellationRequested();
        images.Read(source, readSettings);
        if (images.Count != 1)
            throw new UserOperationException("Többképes fájl nem támogatott.");

        var image = images[0];
        // AutoOrient applies the orientation to the pixels before the EXIF profile is edited and
        // written back.
        image.AutoOrient();
        progress(40);
        token.ThrowIfCancellationRequested();
        var exif = image.GetExifProfile();
        if (exif is not null)
        {
            // ToArray takes a snapshot of the matching values so removing them does not change the
            // sequence being enumerated; the GPS IFD pointer is removed separately as well.
            foreach (var value in exif.Values.Where(value => IsGpsTag(value.Tag.ToString()!)).ToArray())
                exif.RemoveValue(value.Tag);
            exif.RemoveValue(ExifTag.GPSIFDOffset);
            image.SetProfile(exif);
        }

        // The whole XMP profile goes, because the verification below rejects any XMP at all.
        image.RemoveProfile("xmp");
        foreach (var name in image.AttributeNames.Where(name => name.StartsWith("exif:GPS", StringComparison.OrdinalIgnoreCase)).ToArray())
            image.RemoveAttribute(name);

        image.Quality = 95;
        if (format == MagickFormat.WebP)
            image.Settings.SetDefine(MagickFormat.WebP, "lossless", "true");

        using var encoded = new MemoryStream();
        image.Write(encoded, format);
        token.ThrowIfCancellationRequested();

        // Decoding the encoded bytes checks what was actually written; output receives nothing
        // unless this check passes.
        using (var verification = new MagickImage(encoded.ToArray(), format))
        {
            var verificationExif = verification.GetExifProfile();
            if ((verificationExif?.Values.Any(value => IsGpsTag(value.Tag.ToString()!)) ?? false) ||
                verification.GetProfile("xmp") is not null)
                throw new UserOperationException("A GPS-metaadatok eltávolítása nem igazolható.");
        }

        progress(95);
        encoded.Position = 0;
        await encoded.CopyToAsync(output, 81920, token).ConfigureAwait(false);
    }

    private static bool IsGpsTag(string name) => name.StartsWith("GPS", StringComparison.Ordinal);
}
