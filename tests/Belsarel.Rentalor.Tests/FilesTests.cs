using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Belsarel.Rentalor.Tests;

public class FilesTests
{
    private const string Password = "helyes-jelszo-123\n";

    [Theory]
    [InlineData("file.protect_archive", "file.open_protected_archive", ".7z")]
    [InlineData("protect-zip", "open-zip", ".zip")]
    public void ProtectedArchiveOpensOnlyWithItsPassword(string create, string open, string extension)
    {
        string dir = Rentalor.Folder(), archive = Path.Combine(dir, "out" + extension);
        string a = Path.Combine(dir, "a.txt"), b = Path.Combine(dir, "b.txt");
        File.WriteAllText(a, "alfa tartalom alfa tartalom"); File.WriteAllText(b, "béta");
        Assert.Equal(0, Rentalor.Run(Password, create, archive, a, b).Code);
        Assert.DoesNotContain("alfa tartalom", File.ReadAllText(archive, Encoding.Latin1));

        var opened = Rentalor.Run(Password, open, Path.Combine(dir, "opened"), archive);
        Assert.Equal(0, opened.Code);
        Assert.Equal("alfa tartalom alfa tartalom", File.ReadAllText(Path.Combine(dir, "opened", "a.txt")));
        Assert.Equal("béta", File.ReadAllText(Path.Combine(dir, "opened", "b.txt")));

        var wrong = Rentalor.Run("rossz-jelszo-1234\n", open, Path.Combine(dir, "wrong"), archive);
        Assert.Equal(1, wrong.Code);
        Assert.Contains("Ellenőrizd a jelszót", wrong.Error);
        Assert.False(Directory.Exists(Path.Combine(dir, "wrong")));
        Assert.Empty(Directory.GetFileSystemEntries(dir, ".rentalor-protected-*"));
    }

    [Theory]
    [InlineData("", "file.protect_archive", "újra meg kell adni a jelszót")]
    [InlineData("rovid\n", "protect-zip", "12–99 nyomtatható ASCII")]
    [InlineData(Password, "taken", "már foglalt")]
    [InlineData(Password, "file.open_protected_archive", "egyetlen védett 7Z")]
    public void ProtectedArchiveRefusesBadRequests(string input, string tool, string message)
    {
        string dir = Rentalor.Folder(), a = Path.Combine(dir, "a.txt"), output = Path.Combine(dir, "out");
        File.WriteAllText(a, "alfa");
        if (tool == "taken") { File.WriteAllText(output, "van"); tool = "file.protect_archive"; }
        var run = Rentalor.Run(input, tool, output, a, a);
        Assert.Equal(1, run.Code);
        Assert.Contains(message, run.Error);
        Assert.Empty(Directory.GetFileSystemEntries(dir, ".rentalor-protected-*"));
    }

    /// <summary>
    /// The worker reads "GO\n", a length-prefixed request and a length-prefixed password, and nothing after; an encoder
    /// that exits 0 without making the output is a failure.
    /// </summary>
    [Theory]
    [InlineData("extra", "", 2)]
    [InlineData(null, "NO\n", 3)]
    [InlineData(null, "trailing", 3)]
    [InlineData(null, "delete", 3)]
    [InlineData(null, "no-output", 1)]
    public void ProtectedArchiveWorkerFollowsTheProtocol(string? extraArgument, string kind, int code)
    {
        string output = Path.Combine("/tmp", Guid.NewGuid().ToString("N")[..8] + ".7z"); // keeps the request under 128 bytes: its length is written as one char
        string request = $$"""{"Operation":"{{(kind == "delete" ? "delete" : "create")}}","Sources":["/a"],"Output":"{{output}}","Encoder":"/bin/true"}""";
        string input = kind is "NO\n" or "" ? kind : "GO\n" + (char)request.Length + "\0\0\0" + request + "\u0002\0\0\0pw" + (kind == "trailing" ? "x" : "");
        var run = extraArgument is null ? Rentalor.Run(input, "--protected-archive-worker") : Rentalor.Run(input, "--protected-archive-worker", extraArgument);
        Assert.Equal(code, run.Code);
    }

    [Fact]
    public void RenameAddsPrefixAndNumbersInListOrder()
    {
        string dir = Rentalor.Folder(), journal = Path.Combine(dir, "napló");
        string[] files = ["körte.txt", "alma.txt", "szilva.txt"];
        foreach (string name in files) File.WriteAllText(Path.Combine(dir, name), name);
        var run = Rentalor.Run(null, ["rename", """{"prefix":"gyümölcs_","numbering":true,"numberStart":9,"numberWidth":2,"removeAccents":true}""", journal, .. files.Select(name => Path.Combine(dir, name))]);
        Assert.Equal(0, run.Code);
        Assert.True(JsonNode.Parse(run.Output)!["succeeded"]!.GetValue<bool>());
        Assert.Equal("körte.txt", File.ReadAllText(Path.Combine(dir, "gyumolcs_korte_09.txt")));
        Assert.Equal("alma.txt", File.ReadAllText(Path.Combine(dir, "gyumolcs_alma_10.txt")));
        Assert.Equal("szilva.txt", File.ReadAllText(Path.Combine(dir, "gyumolcs_szilva_11.txt")));
        var records = File.ReadAllLines(Directory.GetFiles(journal, "*.jsonl").Single());
        Assert.Equal(8, records.Length);
        Assert.Equal("""{"record":"completed"}""", records[^1]);
    }

    [Fact]
    public void RenameRunSwapsTwoNamesOfAnEditedPlanAndRefusesItOnceStale()
    {
        string dir = Rentalor.Folder(), a = Path.Combine(dir, "a.txt"), b = Path.Combine(dir, "b.txt"), plan = Path.Combine(dir, "terv.json");
        File.WriteAllText(a, "A"); File.WriteAllText(b, "B");
        var preview = JsonNode.Parse(Rentalor.Run(null, "rename-plan", "{}", a, b).Output)!;
        foreach (var (row, target) in new[] { (preview["rows"]![0]!, b), (preview["rows"]![1]!, a) }) { row["newFullPath"] = target; row["action"] = "Rename"; }
        File.WriteAllText(plan, preview.ToJsonString());
        var run = Rentalor.Run(null, "rename-run", plan, Path.Combine(dir, "napló"));
        Assert.Equal(0, run.Code);
        Assert.Equal(("B", "A"), (File.ReadAllText(a), File.ReadAllText(b)));

        var again = Rentalor.Run(null, "rename-run", plan, Path.Combine(dir, "napló"));
        Assert.Equal(1, again.Code);
        Assert.Contains("megváltozott az előnézet óta", again.Error);
        Assert.Equal(("B", "A"), (File.ReadAllText(a), File.ReadAllText(b)));
    }

    [Fact]
    public void RenameRefusesAPlanWithAConflict()
    {
        string dir = Rentalor.Folder(), one = Path.Combine(dir, "kep1.txt"), two = Path.Combine(dir, "kep2.txt");
        File.WriteAllText(one, "1"); File.WriteAllText(two, "2");
        const string options = """{"find":"1","replace":"2"}""";
        Assert.True(JsonNode.Parse(Rentalor.Run(null, "rename-plan", options, one, two).Output)!["hasConflicts"]!.GetValue<bool>());
        var run = Rentalor.Run(null, "rename", options, Path.Combine(dir, "napló"), one, two);
        Assert.Equal(1, run.Code);
        Assert.Contains("ütközésmentes", run.Error);
        Assert.Equal(("1", "2"), (File.ReadAllText(one), File.ReadAllText(two)));
        Assert.False(Directory.Exists(Path.Combine(dir, "napló")));
    }

    [Theory]
    [InlineData("kep.txt", """{"suffix":"?"}""", "tiltott karaktert")]
    [InlineData("kep.txt", """{"find":"kep","replace":"COM1"}""", "Fenntartott")]
    [InlineData("kep", """{"suffix":"."}""", "ponttal")]
    [InlineData("kep.txt", """{"prefix":"@240"}""", "240 karakter")]
    [InlineData("hiányzik.txt", """{"prefix":"x"}""", "nem található")]
    public void RenamePlanMarksRowsThatCannotBeRenamed(string name, string options, string error)
    {
        string dir = Rentalor.Folder(), path = Path.Combine(dir, name);
        if (name != "hiányzik.txt") File.WriteAllText(path, "x");
        options = options.Replace("@240", new string('x', 240));
        var errors = JsonNode.Parse(Rentalor.Run(null, "rename-plan", options, path).Output)!["rows"]![0]!["errors"]!.AsArray();
        Assert.Contains(errors, message => message!.GetValue<string>().Contains(error));
        if (name == "hiányzik.txt") Assert.Contains("Hiányos előnézeti sor", Rentalor.Run(null, "rename", options, Path.Combine(dir, "napló"), path).Error);
    }

    /// <summary>The second new name is within 240 characters but over the 255-byte limit of the file system, so its move fails after the first.</summary>
    [Fact]
    public void RenameRollsBackWhenAMoveFails()
    {
        string dir = Rentalor.Folder(), journal = Path.Combine(dir, "napló");
        string a = Path.Combine(dir, "a.txt"), b = Path.Combine(dir, new string('b', 140) + ".txt");
        File.WriteAllText(a, "A"); File.WriteAllText(b, "B");
        var run = Rentalor.Run(null, "rename", $$"""{"prefix":"{{new string('é', 60)}}"}""", journal, a, b);
        Assert.Equal(0, run.Code);
        var result = JsonNode.Parse(run.Output)!;
        Assert.Equal((false, true, false), (result["succeeded"]!.GetValue<bool>(), result["rolledBack"]!.GetValue<bool>(), result["recoveryRequired"]!.GetValue<bool>()));
        Assert.Equal(("A", "B"), (File.ReadAllText(a), File.ReadAllText(b)));
        Assert.Equal(["a.txt", Path.GetFileName(b), "napló"], Directory.GetFileSystemEntries(dir).Select(Path.GetFileName).Order());
        Assert.StartsWith("""{"record":"rolledBack""", File.ReadAllLines(Directory.GetFiles(journal).Single())[^1]);
    }

    [Theory]
    [InlineData("dns", "localhost", "127.0.0.1")]
    [InlineData("ping", "127.0.0.1", "\"Success\"")]
    [InlineData("trace", "127.0.0.1", "\"hop\": 1")]
    public void DiagnosticsReachThisMachine(string verb, string host, string expected)
    {
        var run = verb == "dns" ? Rentalor.Run(null, verb, host) : Rentalor.Run(null, verb, host, "1", "1000");
        Assert.Equal(0, run.Code);
        Assert.Contains(expected, run.Output);
    }

    [Fact]
    public void TcpTellsAnOpenPortFromAClosedOne()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int open = ((IPEndPoint)listener.LocalEndpoint).Port;
        Assert.Contains("\"status\": \"Connected\"", Rentalor.Run(null, "tcp", "127.0.0.1", open.ToString()).Output);
        listener.Stop();
        Assert.Contains("\"status\": \"ConnectionRefused\"", Rentalor.Run(null, "tcp", "127.0.0.1", open.ToString()).Output);
        var invalid = Rentalor.Run(null, "tcp", "a_b.example", "80");
        Assert.Equal(1, invalid.Code);
        Assert.Contains("Érvénytelen DNS-gépnév.", invalid.Error);
    }

    [Theory]
    [InlineData("Microsoft Connect Test", "ExpectedResponse")]
    [InlineData("Bejelentkezés szükséges", "UnexpectedResponse")]
    public async Task ConnectivityCheckJudgesTheTextOfALocalServer(string body, string conclusion)
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var server = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var request = new StringBuilder();
            var buffer = new byte[1024];
            for (int read; !request.ToString().Contains("\r\n\r\n") && (read = await stream.ReadAsync(buffer)) > 0;) request.Append(Encoding.ASCII.GetString(buffer, 0, read));
            var bytes = Encoding.UTF8.GetBytes(body);
            await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n"));
            await stream.WriteAsync(bytes);
        });
        Environment.SetEnvironmentVariable("BELSAREL_CONNECTIVITY_URL", $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/connecttest.txt");
        try
        {
            var run = Rentalor.Run(null, "connectivity");
            Assert.Equal(0, run.Code);
            Assert.Equal(conclusion, JsonNode.Parse(run.Output)!["conclusion"]!.GetValue<string>());
        }
        finally { Environment.SetEnvironmentVariable("BELSAREL_CONNECTIVITY_URL", null); }
        await server.WaitAsync(TimeSpan.FromSeconds(10));
    }
}
