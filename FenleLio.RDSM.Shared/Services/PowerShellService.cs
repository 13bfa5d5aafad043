using System.Diagnostics;

namespace FenleLio.RDSM.Shared.Services;

/// <summary>
/// Runs the Windows programs and PowerShell scripts that the collector uses to reach its servers.
/// </summary>
public static class PowerShellService
{
    /// <summary>
    /// Runs a program with its output and error captured. A program that outlasts the timeout is
    /// killed and reported as failed with exit code -1.
    /// </summary>
    public static async Task<(string Output, string Error, int ExitCode)> RunCommandAsync(
        string fileName, string arguments, int timeoutMs)
    {
        var psi = new ProcessStartInfo(fileName, arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
            UseShellExecute        = false,
            CreateNoWindow         = true,
        };
        using var process = Process.Start(psi)!;
        var outputTask = process.StandardOutput.ReadToEndAsync();
        var errorTask  = process.StandardError.ReadToEndAsync();

        using var cts = new CancellationTokenSource(timeoutMs);
        try { await process.WaitForExitAsync(cts.Token); }
        catch (OperationCanceledException)
        {
            try { process.Kill(true); } catch { }
            return ("", $"{fileName} timed out after {timeoutMs / 1000}s", -1);
        }
        return (await outputTask, await errorTask, process.ExitCode);
    }

    /// <summary>
    /// Writes the script to a temporary .ps1 and runs it with Windows PowerShell.
    /// </summary>
    public static async Task<(string Output, string Error)> RunFileAsync(string script, int timeoutMs)
    {
        var path = Path.Combine(Path.GetTempPath(), $"rdsm-{Guid.NewGuid():N}.ps1");
        await File.WriteAllTextAsync(path, script);
        try
        {
            var (output, error, _) = await RunCommandAsync("powershell.exe",
                $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{path}\"", timeoutMs);
            return (output, error);
        }
        finally { try { File.Delete(path); } catch { } }
    }
}
