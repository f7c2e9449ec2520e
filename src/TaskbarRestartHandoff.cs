using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace LandaLia;

/// <summary>
/// Holds the replacement process until its predecessor really exits, so the new taskbar cannot
/// start writing state or layout while the old one still owns it.
/// </summary>
public static class TaskbarRestartHandoff
{
    public static ProcessStartInfo CreateStartInfo(Process previous)
    {
        string executable = previous.MainModule!.FileName;

        // Relaunch the same executable from its own folder so relative paths resolve as before.
        var info = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(executable)
        };
        // The process id alone can be reused after a quick restart. Pair it with the immutable
        // start timestamp in UTC ticks so the new instance can wait for the exact previous one.
        info.ArgumentList.Add("--restart-after");
        info.ArgumentList.Add(previous.Id.ToString(CultureInfo.InvariantCulture));
        info.ArgumentList.Add(previous.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture));
        return info;
    }

    public static void WaitForPreviousInstance(string[] args)
    {
        // Without the flag this is a normal start, and nothing is awaited.
        int restartIndex = Array.IndexOf(args, "--restart-after");
        if (restartIndex < 0)
            return;

        // Both values must follow the flag. A missing or non-numeric value, or our own process id,
        // is a malformed handoff and stops startup instead of being ignored.
        if (restartIndex + 2 >= args.Length
            || !int.TryParse(args[restartIndex + 1], out int previousId)
            || !long.TryParse(args[restartIndex + 2], out long previousStartTicks)
            || previousId == Environment.ProcessId)
        {
            throw new InvalidOperationException("Invalid taskbar restart parameters.");
        }

        Process previous;
        try
        {
            previous = Process.GetProcessById(previousId);
        }
        catch (ArgumentException)
        {
            // The previous instance has already completed its shutdown cleanup.
            return;
        }

        using (previous)
        {
            // Guard against PID reuse after a very quick shutdown; waiting on an unrelated
            // process would otherwise block startup indefinitely.
            try
            {
                // StartTime throws once the process has exited; the catch filter below treats that
                // as a completed handoff.
                if (previous.StartTime.ToUniversalTime().Ticks != previousStartTicks)
                    return;

                // Bounded wait: after 30 seconds startup fails rather than running alongside a
                // predecessor that never exits.
                if (!previous.WaitForExit(30000))
                    throw new TimeoutException("The previous taskbar instance did not exit within 30 seconds.");
            }
            catch (InvalidOperationException) when (previous.HasExited) { }
        }
    }
}
