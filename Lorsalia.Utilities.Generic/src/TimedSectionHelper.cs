using System;

namespace Lorsalia.Utilities.Generic
{
    /// <summary>
    /// Times a using block on a NamedTimer: started when made, stopped when disposed.
    /// </summary>
    public class TimedSectionHelper : IDisposable
    {
        private NamedTimer m_Timer;
        private long m_Start;

        internal TimedSectionHelper(NamedTimer timer)
        {
            m_Timer = timer;
            m_Start = timer.Start();
        }

        public void Dispose()
        {
            // Stopped once, however often it is disposed.
            m_Timer?.Stop(m_Start);
            m_Timer = null;
        }
    }
}
