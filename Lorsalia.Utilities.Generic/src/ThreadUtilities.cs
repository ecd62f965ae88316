using System.Diagnostics;
using System.Threading;

namespace Lorsalia.Utilities.Generic
{
    public static class ThreadUtilities
    {
        /// <summary>
        /// Sleeps the whole time, even when the thread is interrupted on the way.
        /// </summary>
        public static void GuaranteedSleep(int milliseconds)
        {
            var watch = Stopwatch.StartNew();
            long remaining;
            // Remaining is recomputed from the stopwatch on each pass, so an interrupted sleep
            // resumes with only the time left; zero or a negative count returns at once.
            while ((remaining = milliseconds - watch.ElapsedMilliseconds) > 0)
            {
                try
                {
                    // The cast cannot overflow, because remaining never exceeds milliseconds.
                    Thread.Sleep((int)remaining);
                }
                catch (ThreadInterruptedException)
                {
                }
            }
        }
    }

    /// <summary>
    /// Trace output under a category.
    /// </summary>
    public static class Log
    {
        public const string UTILS_TRACE_CATEGORY = "Lorsalia.Utilities";

        public static void TraceInformation(string category, string format, params object[] args)
        {
            Trace.TraceInformation(category + ": " + string.Format(format, args));
        }

        public static void TraceWarning(string category, string format, params object[] args)
        {
            Trace.TraceWarning(category + ": " + string.Format(format, args));
        }
    }
}
