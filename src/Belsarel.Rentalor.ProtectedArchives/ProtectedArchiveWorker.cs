using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.ProtectedArchives;

/// <summary>
/// The worker side of <c>--protected-archive-worker</c> and the path helpers the broker shares with it. The
/// worker reads what ProtectedArchiveService writes ("GO\n", a length-prefixed request JSON, a length-prefixed
/// password), runs the encoder named in the request with the password on the encoder's standard input, writes
/// progress lines 0–98 and exits 0 only when the output exists. Exit 2: wrong command line, 3: broken protocol
/// or request, 1: the operation failed.
/// </summary>
public static class ProtectedArchiveWorker
{
    internal const int MaximumRequestBytes = 4194304;
    private const int MaximumPasswordBytes = 4096;

    public static int Run(string[] args)
    {
        if (args is not ["--protected-archive-worker"]) return 2;
        byte[]? password = null;
        try
        {
            using var input = Console.OpenStandardInput();
            // The lengths are read in machine byte order, as BitConverter wrote them on the broker side.
            if (Read(input, 3) is not { } go || !go.AsSpan().SequenceEqual("GO\n"u8) ||
                Read(input, 4) is not { } requestLength || BitConverter.ToInt32(requestLength) is not (> 0 and <= MaximumRequestBytes) ||
                Read(input, BitConverter.ToInt32(requestLength)) is not { } requestBytes ||
                Read(input, 4) is not { } passwordLength || BitConverter.ToInt32(passwordLength) is not (> 0 and <= MaximumPasswordBytes) ||
                (password = Read(input, BitConverter.ToInt32(passwordLength))) is null || input.ReadByte() != -1)
                return 3;
            WorkerRequest? request;
            try { request = JsonSerializer.Deserialize<WorkerRequest>(requestBytes); }
            catch (JsonException) { return 3; }
            if (!Valid(request)) return 3;
            return Execute(request!, password) ? 0 : 1;
        }
        catch (Exception) { return 1; }
        finally { if (password is not null) CryptographicOperations.ZeroMemory(password); }
    }

    /// <summary>A fully qualified, local (not UNC or device) form of the path.</summary>
    public static string LocalPath(string path)
    {
        string full = string.IsNullOrWhiteSpace(path) ? "" : Path.GetFullPath(path);
        if (!Path.IsPathFullyQualified(full) || full.StartsWith(@"\\", StringComparison.Ordinal))
            throw new UserOperationException("Csak helyi meghajtón lévő, teljes elérési út használható.");
        return full;
    }

    /// <summary>Refuses a directory when it, or any folder above it, is a link or a redirected folder.</summary>
    public static void NoLinks(string directory)
    {
        for (string? current = Path.GetFullPath(directory); current is not null; current = Path.GetDirectoryName(current))
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new UserOperationException("Hivatkozáson vagy átirányított mappán keresztül nem dolgozunk.");
    }

    /// <summary>Creates a new folder that only the current user can open; an existing one is refused.</summary>
    public static void CreatePrivateDirectory(string path)
    {
        if (File.Exists(path) || Directory.Exists(path)) throw new IOException("A munkamappa már létezik.");
        if (OperatingSystem.IsWindows())
        {
            var security = new System.Security.AccessControl.DirectorySecurity();
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(System.Security.Principal.WindowsIdentity.GetCurrent().User!,
                System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
            new DirectoryInfo(path).Create(security);
        }
        else Directory.CreateDirectory(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    /// <summary>Removes the work folder only when it lies directly in parent and its name starts with prefix; never throws.</summary>
    public static void RemovePrivateDirectory(string path, string parent, string prefix)
        => TemporaryDirectoryCleanup.TryDeleteAsync(path, parent, prefix).GetAwaiter().GetResult();

    private static byte[]? Read(Stream input, int count)
    {
        var buffer = new byte[count];
        try { input.ReadExactly(buffer); }
        catch (EndOfStreamException) { CryptographicOperations.ZeroMemory(buffer); return null; }
        return buffer;
    }

    private static bool Valid(WorkerRequest? request)
        => request is { Operation: "create" or "extract" or "create_zip" or "extract_zip", Sources: { Length: >= 1 and <= 1000 } sources, Output: { } output, Encoder: { } encoder } &&
           (request.Operation.StartsWith("create", StringComparison.Ordinal) || sources.Length == 1) &&
           sources.All(source => source is not null && Path.IsPathFullyQualified(source)) &&
           Path.IsPathFullyQualified(output) && Path.IsPathFullyQualified(encoder) &&
           !File.Exists(output) && !Directory.Exists(output) && Directory.Exists(Path.GetDirectoryName(output));

    private static bool Execute(WorkerRequest request, byte[] password)
    {
        // The encoder reads the password as one line of its standard input, so line breaks and NUL cannot be passed.
        if (password.Any(value => value is 0 or (byte)'\r' or (byte)'\n') || !File.Exists(request.Encoder)) return false;
        bool create = request.Operation.StartsWith("create", StringComparison.Ordinal);
        var info = new ProcessStartInfo(request.Encoder)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(request.Output)!
        };
        // "a -p" asks for the password; "x" asks only when the archive needs one. Either way it is read from
        // standard input as UTF-8 (-scc), never from the command line. -spd keeps names literal, -sse stops at an
        // unreadable input, -bsp1 sends the percentages to standard output.
        string[] arguments = request.Operation switch
        {
            "create" => ["a", "-t7z", "-mhe=on", "-p", "-sse"],
            "create_zip" => ["a", "-tzip", "-mem=AES256", "-p", "-sse"],
            "extract" => ["x", "-t7z", "-o" + request.Output],
            _ => ["x", "-tzip", "-o" + request.Output]
        };
        foreach (string argument in arguments) info.ArgumentList.Add(argument);
        foreach (string argument in (string[])["-sccUTF-8", "-spd", "-y", "-bso0", "-bse2", "-bsp1", "--"]) info.ArgumentList.Add(argument);
        if (create) info.ArgumentList.Add(request.Output);
        foreach (string source in request.Sources) info.ArgumentList.Add(source);

        Console.Out.WriteLine(0);
        using var encoder = Process.Start(info)!;
        var errors = encoder.StandardError.ReadToEndAsync();
        try
        {
            var stdin = encoder.StandardInput.BaseStream;
            stdin.Write(password);
            stdin.WriteByte((byte)'\n');
            encoder.StandardInput.Close();
        }
        // An encoder that stops early closes its end of the pipe; its exit code tells the outcome.
        catch (IOException) { }
        ReportProgress(encoder.StandardOutput);
        encoder.WaitForExit();
        errors.Wait();
        if (encoder.ExitCode != 0) return false;
        if (create) return File.Exists(request.Output);
        // Links the archive carried would point out of the extracted folder, so a result holding any is refused.
        return Directory.Exists(request.Output) && !new DirectoryInfo(request.Output)
            .EnumerateFileSystemInfos("*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 })
            .Any(entry => (entry.Attributes & FileAttributes.ReparsePoint) != 0 || entry.LinkTarget is not null);
    }

    /// <summary>Turns the encoder's "NN%" marks into rising progress lines, at most 98.</summary>
    private static void ReportProgress(StreamReader output)
    {
        int last = 0, value = 0, digits = 0, next;
        while ((next = output.Read()) >= 0)
        {
            if (next is >= '0' and <= '9') { value = digits < 3 ? value * 10 + (next - '0') : value; digits++; continue; }
            if (next == '%' && digits is > 0 and <= 3 && Math.Min(value, 98) > last) Console.Out.WriteLine(last = Math.Min(value, 98));
            value = 0; digits = 0;
        }
    }
}
