/*
 * Allows one running copy per named mutex slot before starting WinUI. A process that cannot take
 * the slot looks for a window titled DataLens, brings it forward and exits. The owner sets its app
 * ID, starts the XAML application and keeps the mutex until the application returns.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using System.Runtime.InteropServices;
using DataLens.App.State;
using WinRT;

namespace DataLens.App;

public static class Program
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern nint FindWindow(string cls, string title);

    [DllImport("user32.dll")] static extern bool ShowWindow(nint h, int cmd);

    [DllImport("user32.dll")] static extern bool SetForegroundWindow(nint h);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SetCurrentProcessExplicitAppUserModelID(string id);

    [STAThread]
    static int Main(string[] args)
    {
        // The DATALENS_INSTANCE suffix lets a dev build run beside an
        // installed copy—otherwise they share one slot and the second to
        // start hands off to the first. Demo mode has a slot of its own.
        Mutex inst;
        bool own;
        try
        {
            var key = Environment.GetEnvironmentVariable("DATALENS_INSTANCE");
            inst = new Mutex(false, args.Contains("--demo")
                ? @"Local\Elneria.DataLens.Demo"
                : @"Local\Elneria.DataLens.SingleInstance"
                  + (string.IsNullOrEmpty(key) ? "" : "." + key));
            // A zero timeout only tests the slot, while with --elevated the wait lasts up to 15000
            // ms. An abandoned mutex still counts as acquired, so a crashed owner does not block
            // the next start.
            try { own = inst.WaitOne(args.Contains("--elevated") ? 15000 : 0); }
            catch (AbandonedMutexException) { own = true; }
        }
        catch (UnauthorizedAccessException) { return 0; }

        if (!own)
        {
            // If no such window is found, this process still exits with 0 and starts nothing.
            var h = FindWindow(null, "DataLens");
            if (h != nint.Zero) { ShowWindow(h, 9); ShowWindow(h, 5); SetForegroundWindow(h); }
            return 0;
        }

        SetCurrentProcessExplicitAppUserModelID("Elneria.DataLens.2");
        ComWrappersSupport.InitializeComWrappers();
        Application.Start(p => {
            var context = new DispatcherQueueSynchronizationContext(
                DispatcherQueue.GetForCurrentThread());
            SynchronizationContext.SetSynchronizationContext(context);
            new App(args);
        });
        // Application.Start blocks until the app exits, and keeping inst reachable until then
        // stops the mutex from being collected while the app runs.
        GC.KeepAlive(inst);
        return 0;
    }
}
