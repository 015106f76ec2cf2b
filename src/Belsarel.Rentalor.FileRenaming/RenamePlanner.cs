using System.Globalization;
using System.Text;

namespace Belsarel.Rentalor.FileRenaming;

/// <summary>
/// Builds the preview that RenameExecutor runs. Each new name is
/// <c>Prefix + [FixedDate + "_"] + name part (Find → Replace) + Suffix + ["_" + number] + extension</c>,
/// with accents removed from the result when asked. Numbers follow the order of the files given. A row that
/// cannot be renamed carries its reasons in Errors; two rows with the same new name make a conflict.
/// </summary>
public static class RenamePlanner
{
    public static RenamePlan Plan(RenameOptions options, IReadOnlyList<string> paths)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (paths.Count is < 1 or > 1000) throw new ArgumentException("1–1000 fájl nevezhető át egyszerre.");
        if (options.Numbering && (options.NumberStart < 0 || options.NumberWidth is < 1 or > 10))
            throw new ArgumentException("A számozás kezdete nem lehet negatív, szélessége 1–10 jegy lehet.");
        if (options.FixedDate.Length > 0 && !DateOnly.TryParseExact(options.FixedDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            throw new ArgumentException("A rögzített dátum ÉÉÉÉ-HH-NN alakú legyen.");

        var sources = paths.Select(path => Path.GetFullPath(path)).ToArray();
        var known = new HashSet<string>(sources, StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var rows = new List<RenamePreviewRow>();
        for (int index = 0; index < sources.Length; index++)
        {
            string old = sources[index], name = Path.GetFileName(old);
            string stem = Path.GetFileNameWithoutExtension(name);
            if (options.Find.Length > 0) stem = stem.Replace(options.Find, options.Replace, StringComparison.Ordinal);
            string number = options.Numbering ? "_" + (options.NumberStart + index).ToString(CultureInfo.InvariantCulture).PadLeft(options.NumberWidth, '0') : "";
            string date = options.FixedDate.Length > 0 ? options.FixedDate + "_" : "";
            string fresh = options.Prefix + date + stem + options.Suffix + number + Path.GetExtension(name);
            if (options.RemoveAccents) fresh = WithoutAccents(fresh);
            string target = Path.Combine(Path.GetDirectoryName(old)!, fresh);

            var errors = new List<string>(NameErrors(fresh));
            var file = new FileInfo(old);
            FileSnapshot? snapshot = null;
            if (!seen.Add(old)) errors.Add("A fájl többször szerepel a listában.");
            else if (!file.Exists) errors.Add(Directory.Exists(old) ? "Csak fájl nevezhető át, mappa nem." : "A fájl nem található.");
            else if (file.LinkTarget is not null || (file.Attributes & FileAttributes.ReparsePoint) != 0) errors.Add("Hivatkozás nem nevezhető át.");
            else
            {
                try { snapshot = NativeRenameHandle.Capture(old); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { errors.Add("A fájl nem nyitható meg: " + exception.Message); }
            }
            // A name held by a file outside the list stays taken; a name of a listed file is freed by the executor.
            if (errors.Count == 0 && !known.Contains(target) && (File.Exists(target) || Directory.Exists(target)))
                errors.Add("A célnév már foglalt.");
            bool unchanged = string.Equals(old, target, StringComparison.Ordinal);
            rows.Add(new RenamePreviewRow(old, target, unchanged ? RenameAction.Unchanged : RenameAction.Rename, snapshot, errors));
        }
        return new RenamePlan(options with { }, rows);
    }

    /// <summary>The reasons a file name cannot be used on Windows; empty when it can.</summary>
    public static IReadOnlyList<string> NameErrors(string fileName)
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(fileName)) { errors.Add("A név nem lehet üres."); return errors; }
        if (fileName.Length > 240) errors.Add("A név legfeljebb 240 karakter lehet.");
        if (fileName.Any(c => char.IsControl(c) || "<>:\"/\\|?*".Contains(c))) errors.Add("A név tiltott karaktert tartalmaz (< > : \" / \\ | ? * vagy vezérlőkarakter).");
        if (fileName.EndsWith('.') || fileName.EndsWith(' ')) errors.Add("A név nem végződhet ponttal vagy szóközzel.");
        // Windows device names are reserved with any extension too, e.g. "nul.txt" or "COM¹.log".
        string device = fileName.Split('.')[0].TrimEnd(' ').ToUpperInvariant();
        if (device is "CON" or "PRN" or "AUX" or "NUL" || device.Length == 4 && (device.StartsWith("COM") || device.StartsWith("LPT")) && "123456789¹²³".Contains(device[3]))
            errors.Add("Fenntartott Windows-eszköznév.");
        return errors;
    }

    private static string WithoutAccents(string text)
    {
        var builder = new StringBuilder(text.Length);
        foreach (char c in text.Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) builder.Append(c);
        return builder.ToString().Normalize(NormalizationForm.FormC);
    }
}
