/*
 * Image output formats that ImageOptions and GroupImageOptions can select.
 */
namespace Belsarel.Rentalor.Core;

public enum ImageOutputFormat { Png, Jpeg, Bmp, Tiff, Gif, Ico, Webp, Avif }
