/*
 * Runs the built program with missing or incomplete arguments and checks that it exits non-zero
 * with the matching usage text on standard error.
 */
namespace ZendeRa.Tests;

public class ProgramTests
{
    [Theory]
    [InlineData(new string[0], "Brug: start --config <sti-til-json> eller unregister --path <sync-root>.")]
    [InlineData(new[] { "start" }, "Brug: start --config <sti-til-json>.")]
    [InlineData(new[] { "unregister" }, "Brug: unregister --path <sync-root>.")]
    public async Task UsageErrorsPrintTheUsageAndExitNonZero(string[] arguments, string usage)
    {
        ProgramRun run = await ProgramRun.RunAsync(arguments);

        Assert.NotEqual(0, run.ExitCode);
        // Only the start of standard error is compared, so any further text after the usage line
        // does not fail the test.
        Assert.StartsWith(usage, run.Error);
    }
}
