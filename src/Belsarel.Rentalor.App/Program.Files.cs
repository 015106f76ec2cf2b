using System.Net;
using System.Text.Json;
using Belsarel.Rentalor.Core;
using Belsarel.Rentalor.Diagnostics;
using Belsarel.Rentalor.FileRenaming;
using Belsarel.Rentalor.ProtectedArchives;

namespace Belsarel.Rentalor.App;

internal static partial class Program
{
    // Protected archives take the password from the first line of standard input, never from the command line.
    // BELSAREL_CONNECTIVITY_URL points the connectivity check at another endpoint (e.g. a local server); unset, the code's default stays.
    static partial void JoinFiles()
    {
        Processors.Add(new StandardInputPassword(new ProtectedArchiveProcessor(Self, RuntimeComponentPaths.Current.SevenZipExecutablePath)));
        Workers["--protected-archive-worker"] = ProtectedArchiveWorker.Run;
        Verbs["protect-zip"] = async (a, t) => { await Protected().CreateZipAsync(a[1..].Select(Path.GetFullPath).ToArray(), Path.GetFullPath(a[0]), RequiredPassword(), null, t); return Path.GetFullPath(a[0]); };
        Verbs["open-zip"] = async (a, t) => { await Protected().ExtractZipAsync(Path.GetFullPath(a[1]), Path.GetFullPath(a[0]), RequiredPassword(), null, t); return Path.GetFullPath(a[0]); };
        Verbs["rename-plan"] = (a, t) => Task.FromResult<object?>(RenamePlanner.Plan(Options<RenameOptions>(a[0]), a[1..]));
        Verbs["rename"] = async (a, t) => await new RenameExecutor().ExecuteAsync(RenamePlanner.Plan(Options<RenameOptions>(a[0]), a[2..]), Path.GetFullPath(a[1]), null, t);
        // Runs a preview saved by rename-plan, possibly with rows edited by hand (e.g. a swap of two names); the executor checks it again.
        Verbs["rename-run"] = async (a, t) => await new RenameExecutor().ExecuteAsync(JsonSerializer.Deserialize<RenamePlan>(File.ReadAllText(a[0]), Json)
            ?? throw new UserOperationException("Üres előnézet."), Path.GetFullPath(a[1]), null, t);
        Verbs["dns"] = async (a, t) => await new NetworkDiagnosticsService().ResolveAsync(a[0], t);
        Verbs["ping"] = async (a, t) => await new NetworkDiagnosticsService().PingAsync(a[0], a.Length > 1 ? int.Parse(a[1]) : 4, a.Length > 2 ? int.Parse(a[2]) : 1000, t);
        Verbs["tcp"] = async (a, t) => await new NetworkDiagnosticsService().TcpAsync(a[0], int.Parse(a[1]), a.Length > 2 ? int.Parse(a[2]) : 3000, t);
        Verbs["trace"] = async (a, t) => await new NetworkDiagnosticsService().TraceAsync(a[0], a.Length > 1 ? int.Parse(a[1]) : 30, a.Length > 2 ? int.Parse(a[2]) : 1000, t);
        Verbs["connectivity"] = async (a, t) =>
        {
            using var service = new InternetConnectivityService((host, token) => Dns.GetHostAddressesAsync(host, token), InternetConnectivityService.CreateHandler(),
                Environment.GetEnvironmentVariable("BELSAREL_CONNECTIVITY_URL") is { Length: > 0 } endpoint ? new Uri(endpoint) : null);
            return await service.CheckAsync(t);
        };
    }

    private static ProtectedArchiveService Protected() => new(Self, RuntimeComponentPaths.Current.SevenZipExecutablePath);

    private static ArchivePassword? ReadPassword() => Console.In.ReadLine() is { Length: > 0 } line ? new ArchivePassword(line) : null;

    private static ArchivePassword RequiredPassword() => ReadPassword() ?? throw new UserOperationException("A védett archívumhoz újra meg kell adni a jelszót.");

    /// <summary>Hands the protected-archive jobs the password read from standard input when the options carry none.</summary>
    private sealed class StandardInputPassword(IArchiveProcessor inner) : IArchiveProcessor
    {
        public bool CanProcess(string toolId) => inner.CanProcess(toolId);
        public bool ProducesDirectory(string toolId) => inner.ProducesDirectory(toolId);
        public string GetOutputSuffix(string toolId, ArchiveOptions options) => inner.GetOutputSuffix(toolId, options);
        public Task ProcessAsync(string toolId, IReadOnlyList<string> paths, string temporaryOutput, ArchiveOptions options, Action<double> progress, CancellationToken token)
            => inner.ProcessAsync(toolId, paths, temporaryOutput, options with { Password = options.Password ?? ReadPassword() }, progress, token);
    }
}
