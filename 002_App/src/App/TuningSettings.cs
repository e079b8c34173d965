/*
 * Groups mutable tuning fields; three have defaults, and the rest start at zero or false.
 */
namespace App
{
    class TuningSettings
    {
        public int Threshold;
        public bool IsEnabled;
        public int Capacity;
        public double DelayMilliseconds = 1000d;
        public int BufferSize = 64;
        public int WorkerCount = 2;
    }
}
