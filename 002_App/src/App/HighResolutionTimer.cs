/*
 * Exposes a monotonic tick counter and its rate, both read from Stopwatch, so elapsed seconds can
 * be taken as a difference of CurrentTicks divided by TicksPerSecond. The frequency is read once,
 * at type initialization.
 */
using System.Management;
using System.ComponentModel;
using System.Diagnostics;

namespace App
{
    internal static class HighResolutionTimer
    {
        private static readonly long frequency;

        // Stopwatch reads the same performance counter on Windows, and a monotonic clock under
        // Mono, where kernel32 is not there.
        private static bool QueryCounter(out long count)
        {
            count = Stopwatch.GetTimestamp();
            return true;
        }

        private static bool QueryFrequency(out long ticksPerSecond)
        {
            ticksPerSecond = Stopwatch.Frequency;
            return Stopwatch.IsHighResolution;
        }

        /// <summary>
        /// Fails type initialization when the counter is not high resolution; the exception then
        /// surfaces, wrapped in a TypeInitializationException, on first use of any member.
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
