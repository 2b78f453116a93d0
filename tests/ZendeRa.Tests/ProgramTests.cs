namespace ZendeRa.Tests;

public class ProgramTests
{
    [Theory]
    [InlineData("", "Brug: start --config <sti-til-json> eller unregister --path <sync-root>.")]
    [InlineData("start", "Brug: start --config <sti-til-json>.")]
    [InlineData("unregister", "Brug: unregister --path <sync-root>.")]
    public async Task UsageErrorsPrintTheUsageAndExitNonZero(string arguments, string usage)
    {
        ProgramRun run = await ProgramRun.RunAsync(arguments);

        Assert.NotEqual(0, run.ExitCode);
        Assert.StartsWith(usage, run.Error);
    }
}
