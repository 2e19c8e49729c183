/*
 * Starts an external executable with no window and both output streams redirected, collects stdout
 * and stderr lines into separate buffers, and waits for it to exit. Each line is appended under a
 * lock and may also be sent to an optional progress sink, limited to about one report per 60 ms.
 * Cancellation kills the whole process tree and then surfaces as an OperationCanceledException
 * instead of an exit code.
 */
using System.Diagnostics;
using System.Text;

namespace Donustur.Engine;

public static class ProcessRunner
{
    public sealed record ProcessOutput(int ExitCode, string StandardOutput, string StandardError);

    public static async Task<ProcessOutput> RunAsync(
        string exePath,
        string arguments,
        string? workingDirectory = null,
        IProgress<string>? outputProgress = null,
        CancellationToken token = default)
    {
        // The check runs first so a missing tool fails with a readable message, and it means a
        // bare command name that only PATH could resolve is rejected.
        if (!File.Exists(exePath))
        {
            throw new FileNotFoundException($"Çalıştırılacak araç bulunamadı: {exePath}");
        }

        var startInfo = new ProcessStartInfo
        {
            FileName = exePath,
            Arguments = arguments,
            WorkingDirectory = workingDirectory ?? Path.GetDirectoryName(exePath) ?? string.Empty,
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };

        using var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        var stdOut = new StringBuilder();
        var stdErr = new StringBuilder();
        long lastReportTicks = 0;

        // A line that arrives less than 60 ms after the last forwarded line is not reported but is
        // still kept in the buffers. The first line normally passes because the stored tick starts
        // at zero.
        void Report(string? line)
        {
            if (outputProgress == null) return;
            var now = Environment.TickCount64;
            if (now - Interlocked.Read(ref lastReportTicks) >= 60)
            {
                Interlocked.Exchange(ref lastReportTicks, now);
                outputProgress.Report(line!);
            }
        }

        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data != null)
            {
                lock (stdOut)
                {
                    stdOut.AppendLine(e.Data);
                }
                Report(e.Data);
            }
        };

        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data != null)
            {
                lock (stdErr)
                {
                    stdErr.AppendLine(e.Data);
                }
                Report(e.Data);
            }
        };

        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // The registration comes after Start so Kill has a process to act on. The HasExited check
        // and the empty catch cover a process that exits between the check and the kill.
        using var registration = token.Register(() =>
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }
            }
            catch { }
        });

        await process.WaitForExitAsync(token);
        token.ThrowIfCancellationRequested(); // İptalle sonlandırılan süreç, aracın hatası sayılmaz
        return new ProcessOutput(process.ExitCode, stdOut.ToString(), stdErr.ToString());
    }
}
