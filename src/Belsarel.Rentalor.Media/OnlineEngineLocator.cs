namespace Belsarel.Rentalor.Media;

internal static class OnlineEngineLocator
{
	// The portable app may bundle the URL backend; PATH is the practical admin-friendly fallback.
	public static string? FindYtDlp() => Find("BELSAREL_YTDLP_PATH", Path.Combine(AppContext.BaseDirectory, "tools", "yt-dlp", "yt-dlp.exe"), Path.Combine(AppContext.BaseDirectory, "tools", "yt-dlp.exe"), Path.Combine(AppContext.BaseDirectory, "engines", "yt-dlp", "yt-dlp.exe"), Path.Combine([Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WinGet", "Links", "yt-dlp.exe"]), "yt-dlp.exe", "yt-dlp");

	/// <summary>
	/// Search order is the environment variable, then the bundled tools and engines folders, then
	/// the WinGet links folder, and last the bare names on PATH.
	/// </summary>
	public static string? FindFfmpeg() => Find("BELSAREL_FFMPEG_PATH", Path.Combine([AppContext.BaseDirectory, "tools", "ffmpeg", "bin", "ffmpeg.exe"]), Path.Combine(AppContext.BaseDirectory, "tools", "ffmpeg.exe"), Path.Combine([AppContext.BaseDirectory, "engines", "ffmpeg", "bin", "ffmpeg.exe"]), Path.Combine([Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WinGet", "Links", "ffmpeg.exe"]), "ffmpeg.exe", "ffmpeg");

	// A configured command must be an unambiguous executable; PATH-relative values are rejected.
	private static string? Find(string environmentName, params string[] candidates)
	{
		var configured = Environment.GetEnvironmentVariable(environmentName);
		// A relative value in the environment variable is ignored rather than resolved against the
		// working directory, and the search falls through to the candidates.
		if (!string.IsNullOrWhiteSpace(configured) && Path.IsPathFullyQualified(configured))
		{
			var full = Path.GetFullPath(configured);
			if (File.Exists(full)) return full;
		}
		foreach (var candidate in candidates)
		{
			// A rooted candidate is intentionally an exact operator choice; relative names still use PATH below.
			if (Path.IsPathFullyQualified(candidate) && File.Exists(candidate)) return Path.GetFullPath(candidate);
			// Only bare file names are looked up on PATH. A candidate with a separator that is
			// missing is simply skipped.
			if (candidate.IndexOfAny([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]) < 0)
				if (FindOnPath(candidate) is { } found) return found;
		}
		// Null means no candidate exists, and callers must handle a missing tool.
		return null;
	}

	// Every PATH element is an operator choice and therefore must itself be rooted.
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Invalid untrusted PATH entries must not make startup throw; those entries are skipped.")]
	private static string? FindOnPath(string fileName)
	{
		var paths = Environment.GetEnvironmentVariable("PATH");
		if (string.IsNullOrWhiteSpace(paths)) return null;
		// Empty and whitespace-only PATH entries are dropped before any check, and the first
		// directory containing the file wins.
		foreach (var directory in paths.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
		{
			try
			{
				// Invalid or relative entries are untrusted search inputs and are skipped.
				if (!Path.IsPathFullyQualified(directory)) continue;
				// Combining with a bare file name keeps the candidate inside this PATH directory.
				// Malformed entries throw here and are skipped by the filter below.
				var candidate = Path.GetFullPath(Path.Combine(directory, fileName));
				if (File.Exists(candidate)) return candidate;
			}
			catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException) { }
		}
		return null;
	}
}
