using System.Diagnostics;
using Microsoft.UI.Dispatching;

namespace DataLens.App.State;

/// <summary>
/// Lightweight diagnostics for a long-running tray app. Detects the window
/// freezing and memory growing, and appends crashes to a log on disk so
/// "it crashed" becomes "here is the exception".
/// </summary>
public static class Diag
{
    /// <summary>
    /// Serializes trimming and appending in Log. The errors.log write in LogCrash is outside this
    /// lock.
    /// </summary>
    private static readonly object Lock = new();

    private static string FilePath =>
        Path.Combine(DataLens.Platform.AppPaths.DataDir, "diagnostics.log");

    public static void Log(string line)
    {
        // Logging failures are swallowed so diagnostics never throw into callers, crash handlers
        // included.
        try
        {
            lock (Lock)
            {
                var p = FilePath;
                // Past 512 KiB, only the last 1500 lines are kept. This is checked before every
                // append.
                if (File.Exists(p) && new FileInfo(p).Length > 512 * 1024)
                    File.WriteAllLines(p, File.ReadAllLines(p).TakeLast(1500));
                File.AppendAllText(p, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {line}\n");
            }
        }
        catch { }
    }

    public static void LogCrash(string where, Exception e)
    {
        try
        {
            // The full exception, with stack trace, goes here. This file is never trimmed.
            File.AppendAllText(Path.Combine(DataLens.Platform.AppPaths.DataDir, "errors.log"),
                $"{DateTime.Now:s} [{where}] {e}\n\n");
        }
        catch { }
        // Outside the try because Log catches its own failures.
        Log($"CRASH in {where}: {e?.GetType().Name}: {e?.Message}");
    }

    /// <summary>
    /// Timer tick lateness = the UI thread was blocked. Anything over 1.75 s
    /// late is a freeze and gets logged; memory is sampled every 10 minutes.
    /// </summary>
    public static void Watch(DispatcherQueue dq)
    {
        var last = DateTime.UtcNow;
        var beats = 0;
        // The timer ticks on dq's thread, so only a busy UI thread delays ticks. Pass the UI
        // queue.
        var t = dq.CreateTimer();
        t.Interval = TimeSpan.FromMilliseconds(250);
        t.Tick += (_, _) =>
        {
            var now = DateTime.UtcNow;
            var late = (now - last).TotalMilliseconds;
            last = now;
            // The threshold is seven 250 ms intervals. One expected interval is subtracted, so a
            // 3,250 ms gap logs "3.0 s".
            if (late > 1750)
                Log($"window was frozen for {(late - 250) / 1000.0:N1} s");
            // 2400 ticks × 250 ms is 10 minutes. Freezes stretch this period.
            if (++beats % 2400 == 0)
            {
                try
                {
                    using var p = Process.GetCurrentProcess();
                    Log($"memory {p.WorkingSet64 / 1048576} MB working set, {p.PrivateMemorySize64 / 1048576} MB private, {p.Threads.Count} threads");
                }
                catch { }
            }
        };
        t.Start();
        Log($"started: DataLens {System.Reflection.Assembly.GetExecutingAssembly().GetName().Version}, " +
            $"Windows {Environment.OSVersion.Version}, {Environment.ProcessorCount} cores");
    }
}
