/*
 * Runs an outside program and collects its output, with standard input, standard output, standard
 * error and an optional memory watch each handled on its own task. One linked token carries the
 * caller's cancellation, the timeout and any failure from the line callback or memory watch, and
 * when it fires the whole process tree is killed. After the program exits, a recorded failure is
 * thrown first, then caller cancellation, then the timeout error.
 */
using System.Diagnostics;
using System.Text;

namespace Belsarel.Rentalor.Core.Engines;

/// <summary>Starts an outside program with its arguments as a list (never through a shell) and collects its output.</summary>
public sealed class ProcessRunner
{
    public async Task<ProcessResult> RunAsync(ProcessRequest request, CancellationToken cancellationToken)
    {
        var info = new ProcessStartInfo(request.FileName)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8, WorkingDirectory = request.WorkingDirectory ?? "",
        };
        foreach (string argument in request.Arguments) info.ArgumentList.Add(argument);
        // Base variables are applied first and overrides after, so an override wins; a null
        // override removes the variable, even one that Environment just set.
        foreach (var (name, value) in request.Environment ?? new Dictionary<string, string>()) info.Environment[name] = value;
        foreach (var (name, value) in request.EnvironmentOverrides ?? new Dictionary<string, string?>())
            if (value is null) info.Environment.Remove(name); else info.Environment[name] = value;
        using var process = new Process { StartInfo = info };
        // A program that cannot be started, such as a missing file, is reported by its file name
        // only, without the full path.
        try { process.Start(); }
        catch (System.ComponentModel.Win32Exception) { throw new UserOperationException("A szükséges külső program nem indítható: " + Path.GetFileName(request.FileName)); }
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The timeout counts only from after the process has started; the same source also fires
        // when the caller cancels or Fail runs.
        stop.CancelAfter(request.Timeout);
        Exception? failure = null;
        // Only the first error is kept; cancelling stop ends the wait below, which then kills the
        // process tree.
        void Fail(Exception error) { Interlocked.CompareExchange(ref failure, error, null); stop.Cancel(); }
        var output = new StringBuilder(); var error = new StringBuilder();
        bool outputTruncated = false, errorTruncated = false;
        var reading = Task.Run(async () =>
        {
            long bytes = 0;
            while (await process.StandardOutput.ReadLineAsync(CancellationToken.None).ConfigureAwait(false) is { } line)
            {
                // Each line counts its UTF-8 bytes plus one for the newline: with a 10-byte limit,
                // "abcd" and "efgh" take exactly 10 and are kept, and a third line sets the flag
                // and is dropped, though the callback still sees it and reading goes on to end of
                // stream.
                bytes += Encoding.UTF8.GetByteCount(line) + 1;
                if (bytes > request.StandardOutputLimitBytes) outputTruncated = true; else output.Append(line).Append('\n');
                try { request.StandardOutputLine?.Invoke(line); } catch (Exception exception) { Fail(exception); }
            }
        });
        var errors = Task.Run(async () =>
        {
            while (await process.StandardError.ReadLineAsync(CancellationToken.None).ConfigureAwait(false) is { } line)
                if (errorTruncated || error.Length + line.Length + 1 > request.StandardErrorLineLimit) errorTruncated = true; else error.Append(line).Append('\n');
        });
        var input = Task.Run(async () =>
        {
            // Copying stops on the stop token, and the input is closed in every case so a program
            // waiting for end of input can go on.
            try { if (request.StandardInput is { } source) await source.CopyToAsync(process.StandardInput.BaseStream, stop.Token).ConfigureAwait(false); }
            catch (Exception exception) when (exception is IOException or OperationCanceledException) { } // the program may exit or be stopped before reading all of its input
            finally { try { process.StandardInput.Close(); } catch (IOException) { } }
        });
        // Polls the working set every 100 ms until the program exits or stop fires; a breach only
        // records a failure, and the kill happens through the stop token.
        var memory = request.MemoryLimit is long limit ? Task.Run(async () =>
        {
            while (!process.HasExited && !stop.IsCancellationRequested)
            {
                try { process.Refresh(); if (process.WorkingSet64 > limit) Fail(new UserOperationException("A külső program túllépte a memóriakorlátot.")); }
                catch (InvalidOperationException) { return; }
                await Task.Delay(100, CancellationToken.None).ConfigureAwait(false);
            }
        }) : Task.CompletedTask;
        bool stopped = false;
        // Kills the whole tree; a process that has already exited raises
        // InvalidOperationException, which is ignored.
        void Stop() { stopped = true; try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { } }
        try { await process.WaitForExitAsync(stop.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { Stop(); await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false); }
        // A program it started may keep the output open after it exits; the time limit bounds that wait too.
        if (!stopped)
            try { await Task.WhenAll(reading, errors, input, memory).WaitAsync(stop.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { Stop(); }
        // Rethrows the first recorded failure with its original stack trace.
        if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(failure);
        cancellationToken.ThrowIfCancellationRequested();
        // Reaching here means the time limit stopped the program; a result is returned only when
        // the program was never killed.
        if (stopped) throw new UserOperationException("A külső program nem fejeződött be az időkorláton belül: " + Path.GetFileName(request.FileName));
        return new ProcessResult(process.ExitCode, output.ToString(), error.ToString(), outputTruncated, errorTruncated);
    }
}
