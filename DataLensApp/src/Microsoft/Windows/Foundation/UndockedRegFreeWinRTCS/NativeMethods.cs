/*
 * Declares one P/Invoke import from Microsoft.WindowsAppRuntime.dll that returns an int.
 */
namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    using global::System;
    using global::System.Runtime.InteropServices;

    static class NativeMethods
    {
        /// <summary>
        /// ExactSpelling binds only to the export's exact name, with no suffixed variants probed.
        /// </summary>
        [DllImport("Microsoft.WindowsAppRuntime.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
