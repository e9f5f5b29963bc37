/*
 * Tests RunWithRetry with a command that throws on its first two runs and then returns its run
 * count. The counters start at zero in each test, since xUnit builds a new instance per test.
 */
using System;
using Solvitra.AssetManager.P4API;
using Xunit;

public class CommandRunnerTests
{
    private int _runs, _recoveries;

    /// <summary>
    /// Runs 1 and 2 throw "fail 1" and "fail 2"; run 3 returns 3.
    /// </summary>
    private int FailTwice() => ++_runs > 2 ? _runs : throw new InvalidOperationException("fail " + _runs);

    [Fact]
    public void ReturnsResultAndRecoversOnlyAfterFirstFailure()
    {
        // Two failures then 3, within 5 attempts, yet only one recovery is expected.
        Assert.Equal(3, CommandRunner.RunWithRetry(this.FailTwice, () => _recoveries++, "m", 5));
        Assert.Equal(1, _recoveries);
    }

    [Fact]
    public void WrapsLastFailureWithCallersMessageAndNeverRunsWithNoAttempts()
    {
        var error = Assert.Throws<Exception>(() => CommandRunner.RunWithRetry(() => this.FailTwice(), () => _recoveries++, "gave up", 2));
        Assert.Equal("gave up", error.Message);
        Assert.Equal("fail 2", error.InnerException.Message);
        // With 0 attempts it still throws, and _runs staying 2 shows the command did not run.
        Assert.Throws<Exception>(() => CommandRunner.RunWithRetry(() => this.FailTwice(), () => _recoveries++, "m", 0));
        Assert.Equal(2, _runs);
    }

    [Fact]
    public void RecoveryGetsTheFirstException()
    {
        Exception first = null;
        CommandRunner.RunWithRetry(() => this.FailTwice(), (Exception e) => first = e, "m", 3);
        Assert.Equal("fail 1", first.Message);
    }
}
