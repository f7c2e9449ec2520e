/*
 * Tests the restart handoff: a new instance gets the previous process id and a start value as
 * arguments, should block only while that same process still runs, and should throw on malformed
 * arguments.
 */
using System.Diagnostics;

namespace LandaLia.Tests;

public class TaskbarRestartHandoffTests
{
    [Fact]
    public void RestartWaitsUntilThePreviousInstanceHasExited()
    {
        using var previous = Process.Start("sleep", "1");
        var info = TaskbarRestartHandoff.CreateStartInfo(previous);

        // Passing back the arguments that CreateStartInfo built checks that both halves agree, and
        // the call must block through the roughly one-second sleep.
        TaskbarRestartHandoff.WaitForPreviousInstance(info.ArgumentList.ToArray());

        Assert.True(previous.HasExited);
    }

    [Fact]
    public void NormalStartOrFinishedOrUnrelatedPreviousProcessDoesNotWait()
    {
        TaskbarRestartHandoff.WaitForPreviousInstance(Array.Empty<string>());

        using var finished = Process.Start("sleep", "0.3");
        var finishedArgs = TaskbarRestartHandoff.CreateStartInfo(finished).ArgumentList.ToArray();
        // Waiting here means the recorded process has already exited when the handoff runs, so it
        // must return at once.
        finished.WaitForExit();
        TaskbarRestartHandoff.WaitForPreviousInstance(finishedArgs);

        // A reused process id with another start time is not the previous taskbar.
        using var unrelated = Process.Start("sleep", "30");
        try
        {
            var watch = Stopwatch.StartNew();
            TaskbarRestartHandoff.WaitForPreviousInstance(
                new[] { "--restart-after", unrelated.Id.ToString(), "12345" });
            // This bound is far under the 30-second sleep, so passing proves that no wait
            // happened.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5));
        }
        finally
        {
            unrelated.Kill();
        }
    }

    /// <summary>
    /// The cases cover a missing third value, a non-numeric id and a non-numeric third value.
    /// </summary>
    [Theory]
    [InlineData("--restart-after", "12")]
    [InlineData("--restart-after", "abc", "1")]
    [InlineData("--restart-after", "12", "x")]
    public void MalformedHandoffStopsStartup(params string[] args)
    {
        Assert.Throws<InvalidOperationException>(() => TaskbarRestartHandoff.WaitForPreviousInstance(args));
    }

    [Fact]
    public void OwnProcessIdIsAMalformedHandoff()
    {
        Assert.Throws<InvalidOperationException>(() => TaskbarRestartHandoff.WaitForPreviousInstance(
            new[] { "--restart-after", Environment.ProcessId.ToString(), "1" }));
    }
}
