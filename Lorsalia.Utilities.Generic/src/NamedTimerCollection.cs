/*
 * Tracks how often and how long named code sections run, and the highest number of overlapping
 * runs for each name. NamedTimer keeps per-name counters that are updated with Interlocked calls,
 * and it measures time from one static Stopwatch that is shared by every timer.
 * NamedTimerCollection creates timers on demand in a ConcurrentDictionary and copies them into
 * TimerData snapshots. Snapshots from several collections can be merged and then written as a
 * table sorted by total time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;

namespace Lorsalia.Utilities.Generic
{
    [Serializable]
    [RequiresBackwardCompatibility]
    public class TimerData
    {
        public int Count { get; set; }
        public long TotalMs { get; set; }
        public string Name { get; set; }
        public int MaxInParallel { get; set; }
        public int MaxInParallelSum { get; set; }
        public int MaxInParallelMax { get; set; }

        public TimerData() { }

        /// <summary>
        /// Both the sum and the max start at this timer's own peak so that MergeResults can combine
        /// them across sets. For example, peaks of 3 and 5 give a sum of 8 and a max of 5.
        /// </summary>
        public TimerData(NamedTimer timer)
        {
            Count = timer.Count;
            TotalMs = timer.TotalMs;
            Name = timer.Name;
            MaxInParallel = timer.MaxInParallel;
            MaxInParallelSum = MaxInParallel;
            MaxInParallelMax = MaxInParallel;
        }
    }

    public class NamedTimer
    {
        /// <summary>
        /// Start, Resume and Stop all read this one clock, so their tick values can be compared
        /// with each other.
        /// </summary>
        static Stopwatch sm_ElapsedTime = Stopwatch.StartNew();
        int m_Count;
        long m_TotalTicks;
        int m_NumberInParallel;
        volatile int m_MaxInParallel;

        public int Count { get { return m_Count; } }
        /// <summary>
        /// Ticks are converted to milliseconds and rounded. With a Frequency of 10,000,000,
        /// 25,000,000 ticks give 2500.
        /// </summary>
        public long TotalMs { get { return (long)Math.Round(((double)m_TotalTicks) * 1000.0 / Stopwatch.Frequency); } }
        public string Name { get; private set; }

        public NamedTimer(string name)
        {
            m_TotalTicks = 0;
            m_Count = 0;
            Name = name;
        }

        public int MaxInParallel { get { return m_MaxInParallel; } }

        /// <summary>
        /// The value returned here must be passed to Stop, because Stop also lowers the running
        /// count that this method raises.
        /// </summary>
        public long Start()
        {
            Interlocked.Increment(ref m_Count);
            var newCount = Interlocked.Increment(ref m_NumberInParallel);
            // The first check avoids taking the lock in the usual case. The second check, under
            // the lock, stops two racing callers from lowering a peak that the other has already
            // set, so the peak only grows.
            if (newCount > m_MaxInParallel)
            {
                lock (this)
                {
                    if (newCount > m_MaxInParallel)
                    {
                        m_MaxInParallel = newCount;
                    }
                }
            }
            return sm_ElapsedTime.ElapsedTicks;
        }

        /// <summary>
        /// Returns the same clock reading as Start, but changes neither Count nor the parallel
        /// counter.
        /// </summary>
        public long Resume()
        {
            return sm_ElapsedTime.ElapsedTicks;
        }

        // Subtracting two numbers to get around overflow issue -- docs say that Stopwatch.ElapsedTicks is not guaranteed to not overflow.
        public void Stop(long returnValueFromStart)
        {
            // Only the difference is accumulated, and the decrement matches the increment made in
            // Start.
            Interlocked.Add(ref m_TotalTicks, sm_ElapsedTime.ElapsedTicks - returnValueFromStart);
            Interlocked.Decrement(ref m_NumberInParallel);
        }

        public TimedSectionHelper TimedSection()
        {
            return new TimedSectionHelper(this);
        }
    }

    public class NamedTimerCollection
    {
        public static NamedTimerCollection GlobalTimers = new NamedTimerCollection("Global Timers");

        static NamedTimerCollection()
        {
            // The shared instance's ShowResults is set from a lookup of "TIMERS", with false as
            // the second argument.
            GlobalTimers.ShowResults = DebuggingNoTranslate.GetEnvironmentVariable("TIMERS", false);
        }

        public string Name { get; set; }

        public NamedTimerCollection(string name)
        {
            Name = name;
        }

        public bool ShowResults { get; set; }
        ConcurrentDictionary<string, NamedTimer> m_AllTimers = new ConcurrentDictionary<string, NamedTimer>();

        public void Reset()
        {
            // Swaps in a whole new dictionary. Timers already handed out keep counting but no
            // longer appear in results.
            Interlocked.Exchange(ref m_AllTimers, new ConcurrentDictionary<string, NamedTimer>());
        }

        public List<TimerData> GetTimerData(bool reset = false)
        {
            // The snapshot is taken before any reset, so the returned data covers everything up to
            // the swap.
            var theData = m_AllTimers.Values.Select(t => new TimerData(t)).ToList();
            if (reset)
            {
                Reset();
            }
            return theData;
        }

        /// <summary>
        /// Entries are grouped by Name. Counts and times are summed and the peak is the largest in
        /// the group.
        /// </summary>
        public static List<TimerData> MergeResults(params List<TimerData>[] dataSets)
        {
            return dataSets.SelectMany(ds => ds).GroupBy(t => t.Name).Select(g => new TimerData()
            {
                Name = g.Key,
                Count = g.Sum(ts => ts.Count),
                TotalMs = g.Sum(ts => ts.TotalMs),
                MaxInParallel = g.Max(ts => ts.MaxInParallel),
                MaxInParallelMax = g.Max(ts => ts.MaxInParallel),
                MaxInParallelSum = g.Sum(ts => ts.MaxInParallelSum),
            }).ToList();
        }

        public static void WriteResults(TextWriter dest, List<TimerData> allTimers)
        {
            if (allTimers.Count == 0)
            {
                dest.WriteLine("No timing information has been captured");
                return;
            }
            // Sorts the caller's list in place, largest total first.
            allTimers.Sort((a, b) => b.TotalMs.CompareTo(a.TotalMs));
            // The name column is as wide as the longest name. For example, width 12 turns the row
            // format into "{0,-12} {1,11:n0} {2,15:n0} {3,15:n1}".
            int nameWidth = allTimers.Max(tm => tm.Name.Length);
            const int callsWidth = 11;
            const int totalMsWidth = 15;
            const int avgMsWidth = 15;
            var headerFormatSpecifier = "{0,-nameWidth} {1,callsWidth} {2,totalMsWidth} {3,avgMsWidth}";
            headerFormatSpecifier = headerFormatSpecifier.Replace("nameWidth", nameWidth.ToString());
            headerFormatSpecifier = headerFormatSpecifier.Replace("callsWidth", callsWidth.ToString());
            headerFormatSpecifier = headerFormatSpecifier.Replace("totalMsWidth", totalMsWidth.ToString());
            headerFormatSpecifier = headerFormatSpecifier.Replace("avgMsWidth", avgMsWidth.ToString());

            var formatSpecifier = "{0,-nameWidth} {1,callsWidth:n0} {2,totalMsWidth:n0} {3,avgMsWidth:n1}";
            formatSpecifier = formatSpecifier.Replace("nameWidth", nameWidth.ToString());
            formatSpecifier = formatSpecifier.Replace("callsWidth", callsWidth.ToString());
            formatSpecifier = formatSpecifier.Replace("totalMsWidth", totalMsWidth.ToString());
            formatSpecifier = formatSpecifier.Replace("avgMsWidth", avgMsWidth.ToString());

            dest.WriteLine(headerFormatSpecifier, "Name", "Calls", "Total (ms)", "Avg. (ms)");
            // Timers with zero calls are skipped, so the average never divides by zero. For
            // example, 2500 ms over 4 calls prints 625.0.
            foreach (var tm in allTimers.Where(t=>t.Count > 0))
            {
                dest.WriteLine(formatSpecifier, tm.Name, tm.Count, (int)tm.TotalMs, ((double)tm.TotalMs) / tm.Count);
            }
        }

        public void WriteResults(TextWriter dest)
        {
            WriteResults(dest, GetTimerData());
        }

        private static NamedTimer CreateNewTimer(string name)
        {
            return new NamedTimer(name);
        }
        public NamedTimer FindOrCreate(string name)
        {
            // GetOrAdd returns the stored timer for an existing name. Under a race the factory may
            // run more than once, but only one timer is kept.
            return m_AllTimers.GetOrAdd(name, CreateNewTimer);
        }

        public TimedSectionHelper TimedSection(string name)
        {
            return FindOrCreate(name).TimedSection();
        }
    }
}
