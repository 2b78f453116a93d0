using System.Diagnostics;

namespace ZendeRa.Tests;

/// <summary>
/// Runs a command to its end, as a user does in a shell, and keeps what it printed.
/// </summary>
internal sealed record ProgramRun(int ExitCode, string Output, string Error)
{
    internal static string ProgramPath => Path.Combine(AppContext.BaseDirectory, "ZendeRa.VirtualFiles.dll");

    internal static Task<ProgramRun> RunAsync(params string[] arguments)
    {
        return RunAsync(new ProcessStartInfo("dotnet", [ProgramPath, .. arguments]));
    }

    internal static async Task<ProgramRun> RunAsync(ProcessStartInfo startInfo)
    {
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        using Process process = Process.Start(startInfo)!;
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        Task<string> error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromMinutes(1));
        return new ProgramRun(process.ExitCode, await output, await error);
    }
}
