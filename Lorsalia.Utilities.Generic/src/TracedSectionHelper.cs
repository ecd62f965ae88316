/*
 * Logs entry to a named section when constructed and exit when disposed, raising
 * Traced.tls_TraceLevel by one in between, so a using block brackets the section.
 */
using System;

namespace Lorsalia.Utilities.Generic
{
    internal class TracedSectionHelper : IDisposable
    {
        private string m_Message;
        internal TracedSectionHelper(string message)
        {
            m_Message = message;
            Traced.Message(string.Format("Enter {0}", m_Message));
            // Raised only after the Enter message is logged.
            Traced.tls_TraceLevel++;
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Lowered before logging Exit, so Exit shares Enter's level.
                Traced.tls_TraceLevel--;
                Traced.Message(string.Format("Exit {0}", m_Message));
            }
        }

        #endregion
    }
}
