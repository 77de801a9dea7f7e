/*
 * Writes diagnostic messages to the Windows event log under Constants.sSource, filtered by
 * Settings.m_debugLevel. init registers that source once, if it is missing, and log never lets an
 * exception reach its caller.
 */
using System;

namespace elviNo
{
    class Logger
    {
        /// <summary>
        /// Registering a source needs administrative rights; exceptions here are not caught.
        /// </summary>
        public static bool init()
        {
            if (!System.Diagnostics.EventLog.SourceExists(Constants.sSource))
                System.Diagnostics.EventLog.CreateEventSource(Constants.sSource, Constants.sLog);

            return true;
        }

        public static void log(int logLevel, string message)
        {
            try
            {
                // With DEBUG_OFF, meaning 0, only level-0 messages pass.
                if (logLevel <= Settings.m_debugLevel)
                {
                    System.Diagnostics.EventLog.WriteEntry(Constants.sSource, message);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    System.Diagnostics.EventLog.WriteEntry(Constants.sSource, "Failed to log message to event log: " + ex.ToString());
                }
                catch
                {
                    // the event log itself is failing: there is nowhere left to report it
                }
            }
        }
    }
}
