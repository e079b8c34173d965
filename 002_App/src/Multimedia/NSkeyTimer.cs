namespace Multimedia
{
    /// <summary>
    /// Describes the timer capabilities of the operating system.
    /// </summary>
    public struct TimerCaps {
        /// <summary>Minimum supported period.</summary>
        public int PeriodMin;

        /// <summary>Maximum supported period.</summary>
        public int PeriodMax;
    }

    /// <summary>
    /// Timing mode.
    /// </summary>
    public enum TimerMode
    {
        /// <summary>Timer event occurs once.</summary>
        OneShot = 0,

        /// <summary>Timer event occurs at each interval.</summary>
        Periodic = 1,
    }
}
