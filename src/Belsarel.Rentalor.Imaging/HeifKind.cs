/*
 * Enumerates three kinds: none, AVIF, or HEIC image format.
 */
using Microsoft.Win32;

using Belsarel.Rentalor.Core;
using Belsarel.Rentalor.Core.Engines;
namespace Belsarel.Rentalor.Imaging;

internal enum HeifKind { None, Avif, Heic }
