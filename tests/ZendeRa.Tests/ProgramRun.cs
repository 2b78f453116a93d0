using System.Diagnostics;

namespace ZendeRa.Tests;

/// <summary>
/// Runs the built ZendeRa.VirtualFiles program as a user does, with its own environment.
/// </summary>
internal sealed record ProgramRun(int ExitCode, string Output, string Error)
{
    internal static string ProgramPath => Path.Combine(AppContext.BaseDirectory, "ZendeRa.VirtualFiles.dll");

    internal static ProcessStartInfo StartInfo(string arguments, IDictionary<string, string>? environment = null)
    {
        var startInfo = new ProcessStartInfo("dotnet", $"\"{ProgramPath}\" {arguments}")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
        };
        foreach (var (name, value) in environment ?? new Dictionary<string, string>())
        {
            startInfo.Environment[name] = value;
        }

        return startInfo;
    }

    internal static async Task<ProgramRun> RunAsync(string arguments, IDictionary<string, string>? environment = null)
    {
        using Process process = Process.Start(StartInfo(arguments, environment))!;
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        Task<string> error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromMinutes(1));
        return new ProgramRun(process.ExitCode, await output, await error);
    }
}
