/*
 * Runs the command-line entry point. It parses arguments, then either loads a config and runs the
 * sync-root host until Ctrl+C, or unregisters a sync root and the shell integration. Usage
 * mistakes surface as InvalidOperationException. All exceptions are caught in one place, which
 * prints the message and the full exception and sets the exit code to the exception's HRESULT.
 */
using System.Runtime.InteropServices;
using Windows.Win32;

namespace ZendeRa.VirtualFiles;

internal class Program
{
    private static async Task Main(string[] args)
    {
        try
        {
            var options = CommandLineOptions.Parse(args);
            switch (options.Command)
            {
                case "start":
                    if (string.IsNullOrWhiteSpace(options.ConfigPath))
                    {
                        throw new InvalidOperationException("Brug: start --config <sti-til-json>.");
                    }

                    var config = await VirtualFilesConfig.LoadAsync(options.ConfigPath);
                    using (var host = new VirtualSyncRootHost(config))
                    using (var cts = new CancellationTokenSource())
                    {
                        // Setting Cancel keeps the process alive after Ctrl+C. The token then ends
                        // RunAsync, so the using blocks can dispose the host normally.
                        Console.CancelKeyPress += (_, eventArgs) =>
                        {
                            eventArgs.Cancel = true;
                            cts.Cancel();
                        };

                        await host.RunAsync(cts.Token);
                    }

                    break;

                case "unregister":
                    if (string.IsNullOrWhiteSpace(options.SyncRootPath))
                    {
                        throw new InvalidOperationException("Brug: unregister --path <sync-root>.");
                    }

                    // The sync root is unregistered first. If that fails, the exception skips the
                    // shell integration cleanup.
                    CloudFilterHelpers.ThrowOnFailure(
                        PInvoke.CfUnregisterSyncRoot(options.SyncRootPath),
                        $"Kunne ikke afregistrere sync-root: {options.SyncRootPath}"
                    );
                    ShellIntegrationRegistrar.Unregister();
                    Console.WriteLine($"Afregistrerede sync-root: {options.SyncRootPath}");
                    break;

                default:
                    throw new InvalidOperationException(
                        "Brug: start --config <sti-til-json> eller unregister --path <sync-root>."
                    );
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            Console.Error.WriteLine(ex);
            // GetHRForException yields a nonzero failure code for any exception, so any error
            // gives a nonzero exit code.
            Environment.ExitCode = Marshal.GetHRForException(ex);
        }
    }
}

internal sealed class CommandLineOptions
{
    public string Command { get; private init; } = "";
    public string? ConfigPath { get; private init; }
    public string? SyncRootPath { get; private init; }

    /// <summary>
    /// args[0] is the command, trimmed and lowercased so "Start" matches. Flags are scanned from
    /// index 1. A flag with no following value is ignored, unknown tokens are skipped, and a
    /// repeated flag keeps its last value. No arguments gives an empty command, which Main rejects
    /// with the usage message.
    /// </summary>
    public static CommandLineOptions Parse(string[] args)
    {
        if (args.Length == 0)
        {
            return new CommandLineOptions();
        }

        string? configPath = null;
        string? syncRootPath = null;

        for (var i = 1; i < args.Length; i++)
        {
            var token = args[i];
            if (token == "--config" && i + 1 < args.Length)
            {
                configPath = args[++i];
            }
            else if (token == "--path" && i + 1 < args.Length)
            {
                syncRootPath = args[++i];
            }
        }

        return new CommandLineOptions
        {
            Command = args[0].Trim().ToLowerInvariant(),
            ConfigPath = configPath,
            SyncRootPath = syncRootPath,
        };
    }
}
