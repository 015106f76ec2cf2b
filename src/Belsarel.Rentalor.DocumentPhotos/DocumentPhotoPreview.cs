using System.Windows.Media.Imaging;

namespace Belsarel.Rentalor.DocumentPhotos;

/// <summary>Az éppen kiválasztott ideiglenes előzetesből különálló, lefagyasztott bitmap-másolat.</summary>
public sealed record DocumentPhotoPreview(BitmapSource Image, int Width, int Height, long EncodedBytes);
