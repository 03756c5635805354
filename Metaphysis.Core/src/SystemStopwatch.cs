/*
 * Measures elapsed wall-clock time with the Windows high-resolution performance counter. The
 * counter frequency is read once at construction. SetStartingTime stores a counter reading, and
 * later queries divide the counter difference by that frequency.
 */
namespace Metaphysis.Core
{
    using System;
    using System.Runtime.InteropServices;

    public class SystemStopwatch
    {
        private long _startTime;
        private long _freq;

        public SystemStopwatch()
        {
            // Until SetStartingTime is called, elapsed time is counted from a reading of zero
            // rather than from any real start.
            _startTime = 0;

            if (QueryPerformanceFrequency(out _freq) == false)
            {
                // high-performance counter not supported
                throw new NotSupportedException("Your system does not support performance timers");
            }
        }

        #region Dll Imports

        [DllImport("Kernel32.dll")]
        private static extern bool QueryPerformanceCounter(out long lpPerformanceCount);

        [DllImport("Kernel32.dll")]
        private static extern bool QueryPerformanceFrequency(out long lpFrequency);

        #endregion Dll Imports

        public void SetStartingTime()
        {
            System.Threading.Thread.Sleep(0);
            QueryPerformanceCounter(out _startTime);
        }

        public double GetElapsedTimeInSeconds()
        {
            long time;
            QueryPerformanceCounter(out time);
            // Converts counter ticks to seconds: with a frequency of 10,000,000 and a difference
            // of 25,000,000 ticks, the result is 2.5.
            double elapsedSeconds = (double)(time - _startTime) / (double)_freq;

            return elapsedSeconds;
        }

        public bool IsOneSecondElapsed
        {
            get
            {
                double elapsedSeconds = GetElapsedTimeInSeconds();

                return elapsedSeconds >= 1.0;
            }
        }
    }
}
