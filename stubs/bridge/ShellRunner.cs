// Stand-in for the local companion program ("the bridge"), which is another product and cannot be
// had here: runs one shell command in a folder of the workspace, for at most the time asked
// (between 1 second and 2 minutes), and kills the whole process tree when the time is up.
using System.Diagnostics;
using System.Text;

namespace Bridge;

public static class ShellRunner
{
    private const int MaxOutputChars = 200_000;

    public static async Task<ShellResult> RunAsync(string command, string workingDir, int timeoutMs, CancellationToken ct)
    {
        var start = OperatingSystem.IsWindows()
            ? new ProcessStartInfo("cmd.exe") { ArgumentList = { "/c", command } }
            : new ProcessStartInfo("/bin/sh") { ArgumentList = { "-c", command } };
        start.WorkingDirectory = workingDir;
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        start.RedirectStandardInput = true;
        start.UseShellExecute = false;

        using var process = new Process { StartInfo = start };
        var stdout = new StringBuilder();
        var stderr = new StringBuilder();
        process.OutputDataReceived += (_, e) => Append(stdout, e.Data);
        process.ErrorDataReceived += (_, e) => Append(stderr, e.Data);
        try
        {
            process.Start();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return new ShellResult(false, null, "", "", ex.Message);
        }

        process.StandardInput.Close();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(Math.Clamp(timeoutMs, 1_000, 120_000));
        try
        {
            await process.WaitForExitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            await process.WaitForExitAsync(CancellationToken.None);
            return new ShellResult(false, null, Text(stdout), Text(stderr),
                ct.IsCancellationRequested ? "cancelled" : "timeout");
        }

        // The parameterless wait lets the redirected streams finish.
        process.WaitForExit();
        var exitCode = process.ExitCode;
        return new ShellResult(exitCode == 0, exitCode, Text(stdout), Text(stderr),
            exitCode == 0 ? null : $"exit code {exitCode}");
    }

    private static void Append(StringBuilder buffer, string? line)
    {
        if (line is null)
            return;
        lock (buffer)
        {
            if (buffer.Length < MaxOutputChars)
                buffer.AppendLine(line);
        }
    }

    private static string Text(StringBuilder buffer)
    {
        lock (buffer)
            return buffer.ToString();
    }
}

public sealed record ShellResult(bool Success, int? ExitCode, string Stdout, string Stderr, string? Error);
