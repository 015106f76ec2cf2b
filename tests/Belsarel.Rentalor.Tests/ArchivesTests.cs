using System.Diagnostics;
using System.IO.Compression;
using System.Text;

namespace Belsarel.Rentalor.Tests;

public class ArchivesTests
{
    [Fact]
    public void ZipThenUnzipGivesTheSameFiles()
    {
        string dir = Rentalor.Folder(), a = Path.Combine(dir, "a.txt"), b = Path.Combine(dir, "b.bin");
        File.WriteAllText(a, "hello"); File.WriteAllBytes(b, Enumerable.Range(0, 70000).Select(i => (byte)(i * 7)).ToArray());
        var zip = Rentalor.Run(null, "file.zip", Path.Combine(dir, "out.zip"), a, b, "--options", """{"compression":"Maximum"}""");
        Assert.Equal(0, zip.Code);
        var unzip = Rentalor.Run(null, "file.unzip", Path.Combine(dir, "out"), Path.Combine(dir, "out.zip"));
        Assert.Equal(0, unzip.Code);
        Assert.Equal(File.ReadAllBytes(b), File.ReadAllBytes(Path.Combine(dir, "out", "b.bin")));
        Assert.Equal("hello", File.ReadAllText(Path.Combine(dir, "out", "a.txt")));
        Assert.Equal(["out", "out.zip"], Directory.GetFileSystemEntries(dir).Select(Path.GetFileName).Where(n => n!.StartsWith("out")).Order());
    }

    [Fact]
    public void ZipRefusesNamesThatDifferOnlyInCase()
    {
        string dir = Rentalor.Folder();
        Directory.CreateDirectory(Path.Combine(dir, "x")); Directory.CreateDirectory(Path.Combine(dir, "y"));
        File.WriteAllText(Path.Combine(dir, "x", "A.txt"), "1"); File.WriteAllText(Path.Combine(dir, "y", "a.txt"), "2");
        var run = Rentalor.Run(null, "file.zip", Path.Combine(dir, "out.zip"), Path.Combine(dir, "x", "A.txt"), Path.Combine(dir, "y", "a.txt"));
        Assert.Equal(1, run.Code);
        Assert.Contains("Azonos nevű", run.Error);
        Assert.False(File.Exists(Path.Combine(dir, "out.zip")));
        Assert.Empty(Directory.GetFileSystemEntries(dir, ".archive-*"));
    }

    [Theory]
    [InlineData("slip", "Nem biztonságos")]
    [InlineData("crc", "CRC")]
    [InlineData("prefixed", "szerkezete")]
    public void UnzipRefusesUnsafeOrDamagedArchives(string kind, string message)
    {
        string dir = Rentalor.Folder(), path = Path.Combine(dir, kind + ".zip");
        using (var memory = new MemoryStream())
        {
            using (var archive = new ZipArchive(memory, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(archive.CreateEntry(kind == "slip" ? "../evil.txt" : "a.txt", CompressionLevel.NoCompression).Open()))
                writer.Write("hello hello hello");
            var bytes = memory.ToArray();
            if (kind == "crc") bytes[Encoding.ASCII.GetString(bytes).IndexOf("hello", StringComparison.Ordinal)] ^= 1;
            File.WriteAllBytes(path, kind == "prefixed" ? [.. "junk"u8, .. bytes] : bytes);
        }
        var run = Rentalor.Run(null, "file.unzip", Path.Combine(dir, "out"), path);
        Assert.Equal(1, run.Code);
        Assert.Contains(message, run.Error);
        Assert.False(Directory.Exists(Path.Combine(dir, "out")));
        Assert.Empty(Directory.GetFileSystemEntries(dir, ".archive-*"));
    }

    [Fact]
    public void Un7zExtractsAnArchiveMadeBy7Zip()
    {
        string dir = Rentalor.Folder();
        Directory.CreateDirectory(Path.Combine(dir, "in", "sub"));
        File.WriteAllText(Path.Combine(dir, "in", "a.txt"), "alpha"); File.WriteAllText(Path.Combine(dir, "in", "sub", "b.txt"), "beta");
        SevenZip(Path.Combine(dir, "in"), "a", "-t7z", Path.Combine(dir, "r.7z"), "a.txt", "sub");
        var run = Rentalor.Run(null, "file.un7z", Path.Combine(dir, "out"), Path.Combine(dir, "r.7z"));
        Assert.Equal(0, run.Code);
        Assert.Equal("beta", File.ReadAllText(Path.Combine(dir, "out", "sub", "b.txt")));
        Assert.Empty(Directory.GetFileSystemEntries(dir, ".sevenzip-*"));
    }

    [Fact]
    public void Un7zRefusesAnEncryptedArchive()
    {
        string dir = Rentalor.Folder();
        File.WriteAllText(Path.Combine(dir, "a.txt"), "alpha");
        SevenZip(dir, "a", "-t7z", "-psecret", Path.Combine(dir, "r.7z"), "a.txt");
        var run = Rentalor.Run(null, "file.un7z", Path.Combine(dir, "out"), Path.Combine(dir, "r.7z"));
        Assert.Equal(1, run.Code);
        Assert.Contains("titkosított", run.Error);
        Assert.False(Directory.Exists(Path.Combine(dir, "out")));
    }

    [Fact]
    public void The7zWorkerAnswersWithItsExitCodes()
    {
        string dir = Rentalor.Folder();
        File.WriteAllText(Path.Combine(dir, "a.txt"), "alpha");
        SevenZip(dir, "a", "-t7z", Path.Combine(dir, "r.7z"), "a.txt");
        string archive = Path.Combine(dir, "r.7z");
        Assert.Equal(2, Rentalor.Run("GO\n", "--7z-worker", archive).Code);
        Assert.Equal(3, Rentalor.Run("", "--7z-worker", archive, Path.Combine(dir, "o1")).Code);
        Assert.Equal(1, Rentalor.Run("GO\n", "--7z-worker", "r.7z", Path.Combine(dir, "o2")).Code);
        Assert.Equal(0, Rentalor.Run("GO\n", "--7z-worker", archive, Path.Combine(dir, "o3")).Code);
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(dir, "o3", "a.txt")));
    }

    [Fact]
    public void File7zStopsAtThePinnedEngineAndFolderScanAtTheWindowsGuard()
    {
        string dir = Rentalor.Folder(), a = Path.Combine(dir, "a.txt");
        File.WriteAllText(a, "alpha");
        var pack = Rentalor.Run(null, "file.7z", Path.Combine(dir, "o.7z"), a);
        Assert.Equal(1, pack.Code);
        Assert.Contains("ellenőrzőösszege eltér", pack.Error);
        var scan = Rentalor.Run(null, "folder-scan", dir);
        Assert.Equal(1, scan.Code);
        Assert.Contains("Windows szükséges", scan.Error);
    }

    [Fact]
    public void RefusalsOfToolsAndVerbsReachTheUserAsAMessage()
    {
        string dir = Rentalor.Folder(), a = Path.Combine(dir, "a.txt"), output = Path.Combine(dir, "out.zip");
        File.WriteAllText(a, "alpha"); File.WriteAllText(output, "taken");
        foreach (var (run, message) in new[] { (Rentalor.Run(null, "file.zip", output, a), "A kimenet már létezik."), (Rentalor.Run(null, "media-preview", a, "0", "1", "0", "8", "8", "1"), "Boolean") })
        {
            Assert.Equal(1, run.Code);
            Assert.Contains(message, run.Error);
            Assert.DoesNotContain(" at ", run.Error);
        }
    }

    private static void SevenZip(string directory, params string[] args)
    {
        var info = new ProcessStartInfo("/usr/bin/7zz") { WorkingDirectory = directory, RedirectStandardOutput = true };
        foreach (string arg in args) info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        process.StandardOutput.ReadToEnd(); process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }
}
