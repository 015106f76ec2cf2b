/*
 * Supplies PdfSharp's global font resolver with a single family. The first EnsureRegistered call
 * reads segoeui.ttf from the system fonts folder and installs a resolver that answers only Family
 * with those bytes. Lazy runs this once, and an exception it throws is cached and rethrown on
 * later calls.
 */
using Belsarel.Rentalor.Core;
using PdfSharp.Drawing;
using PdfSharp.Fonts;

namespace Belsarel.Rentalor.Pdf;

internal sealed class StampFont : IFontResolver
{
	internal const string Family = "BelsarelStampSegoe";
	private readonly byte[] data;
	private StampFont(byte[] data)
	{ this.data = data; }
	internal static void EnsureRegistered() => _ = Registration.Value;
	private static readonly Lazy<bool> Registration = new(() =>
	{
		string path = Path.Combine(Environment.GetFolderPath(
			Environment.SpecialFolder.Fonts), "segoeui.ttf");
		if (!File.Exists(path))
			throw new UserOperationException(
				"A PDF-feliratozáshoz szükséges Windows Segoe UI betűtípus nem található.");
		// The check refuses to overwrite a resolver that is already installed.
		if (GlobalFontSettings.FontResolver is not null)
			throw new UserOperationException(
				"A PDF betűtípus-feloldója már foglalt; indítsd újra az alkalmazást.");
		GlobalFontSettings.FontResolver = new StampFont(File.ReadAllBytes(path));
		return true;
	});
	public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
	{
		// Other family names resolve to null.
		return familyName == Family ? new(Family) : null;
	}

	public byte[]? GetFont(string faceName) => faceName == Family ? data : null;
}
