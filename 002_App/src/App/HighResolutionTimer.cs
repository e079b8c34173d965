using System.Management;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace App
{
    /// <summary>
    /// Wraps the Windows performance counter; tick values are only meaningful relative to each
    /// other and to TicksPerSecond.
    /// </summary>
    internal static class HighResolutionTimer
    {
        private static readonly long frequency;

        [DllImport("kernel32.dll", EntryPoint = "QueryPerformanceCounter")]
        private static extern bool QueryCounter(out long count);

        [DllImport("kernel32.dll", EntryPoint = "QueryPerformanceFrequency")]
        private static extern bool QueryFrequency(out long ticksPerSecond);

        /// <summary>
        /// The counter frequency is fixed at boot, so it is read once here; a failed query makes
        /// the type unusable.
        /// </summary>
        static HighResolutionTimer()
        {
            if (!QueryFrequency(out frequency))
                throw new Win32Exception("High performance timer is not supported");
        }

        public static long CurrentTicks
        {
            get
            {
                long ticks;
                QueryCounter(out ticks);
                return ticks;
            }
        }
        public static long TicksPerSecond { get { return frequency; } }
    }
}
