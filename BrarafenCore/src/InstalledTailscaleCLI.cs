/*
 * Finds tailscale.exe under the Program Files folders, runs `tailscale status --json`, and parses
 * its output into an InstalledTailscaleStatus. Execute reads standard output in 16 KB chunks up to
 * a 4 MiB cap while Drain empties standard error at the same time, then waits for exit and checks
 * the exit code. A five-second timeout becomes an IOException, but cancellation by the caller
 * propagates unchanged. Any process still running is killed with its whole tree.
 */
using System.Diagnostics;
using System.Text;

namespace Brarafen.Core;

// A routine refresh is read-only and has a fixed five-second ceiling, so opening Brarafen never waits on a stuck tailscaled.
// Installation, login, and tailnet switching remain Tailscale's own user experience rather than background mutations here.
public static class InstalledTailscaleCLI
{
    public static async Task<InstalledTailscaleStatus> ReadStatus(CancellationToken cancellation = default)
    {
        // Empty folder paths, such as a missing x86 folder, are dropped, and the 64-bit folder is
        // tried first.
        var files = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
        }.Where(static x => x.Length > 0).Select(static x => Path.Combine(x, "Tailscale", "tailscale.exe"));
        var executable = files.FirstOrDefault(File.Exists) ??
            throw new IOException("Install Tailscale for Windows, then refresh. Its command-line tool was not found.");
        return InstalledTailscaleStatus.Parse(await Execute(executable, cancellation));
    }

    internal static async Task<string> Execute(string executable, CancellationToken cancellation = default)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // This token fires on caller cancellation or after five seconds; the catch below tells the
        // two apart by checking the caller's own token.
        timeout.CancelAfter(TimeSpan.FromSeconds(5));
        using var process = new Process
        {
            StartInfo = new(executable)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true
            }
        };
        process.StartInfo.ArgumentList.Add("status");
        process.StartInfo.ArgumentList.Add("--json");
        try
        {
            process.Start();
            // Closing standard input means the tool can never block waiting for input.
            process.StandardInput.Close();
            // Standard error is drained alongside the read of standard output, so neither pipe
            // fills up while the other one is awaited.
            var drain = Drain(process.StandardError.BaseStream, timeout.Token);
            using var output = new MemoryStream();
            var chunk = new byte[16 * 1024];
            int count;
            while ((count = await process.StandardOutput.BaseStream.ReadAsync(chunk, timeout.Token)) > 0)
            {
                // With 4,190,000 bytes already buffered, a full 16,384-byte chunk would reach
                // 4,206,384, which is over 4,194,304, so it throws before writing.
                if (output.Length + count > 4 * 1024 * 1024)
                {
                    throw new IOException("Tailscale returned too much status data.");
                }
                output.Write(chunk, 0, count);
            }
            await process.WaitForExitAsync(timeout.Token);
            await drain;
            if (process.ExitCode != 0)
            {
                throw new IOException("Tailscale status is unavailable. Open Tailscale and confirm it is connected.");
            }
            return Encoding.UTF8.GetString(output.ToArray());
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            throw new IOException("Tailscale did not respond within five seconds. Open it and try refreshing.");
        }
        finally
        {
            // Exceptions are swallowed because the process can exit between the HasExited check
            // and Kill.
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { }
        }
    }

    static async Task Drain(Stream stream, CancellationToken token)
    {
        // A client can report disjoint warnings here, and their pipe buffer must never block the status exit code.
        var buffer = new byte[4096];
        while (await stream.ReadAsync(buffer, token) > 0) { }
    }
}
