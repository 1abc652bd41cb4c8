// Stand-in for the outside assembly AC_EventLog (the instrument's event log): a small working
// log that writes each message to standard error.
using System;

namespace AC_EventLog
{
    public class ManagedEventLog
    {
        public enum LogSources
        {
            HAM,
            LOG_MODULE,
            LOG_SYSTEM
        }

        private static readonly ManagedEventLog instance = new ManagedEventLog();

        public static ManagedEventLog GetInstance()
        {
            return instance;
        }

        public void WriteErrorFromSource(LogSources source, string message)
        {
            Console.Error.WriteLine(source + ": " + message);
        }
    }
}
