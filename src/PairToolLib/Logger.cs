using System.Diagnostics;
using System.Security;

namespace PairToolLib
{
    public static class Logger
    {
        public enum LogLevel
        {
            Info,
            Warning,
            Error
        }

        private const string LOG_SOURCE = "Kvaser WiFi Pairing Tool";
        private const string LOG_NAME = "Application";

        private static bool EventLogInitialized = false;

        private static EventLogEntryType Level2EventLogType(LogLevel lvl)
        {
            var tmp = EventLogEntryType.Information;

            switch (lvl)
            {
                case (LogLevel.Info):
                    tmp = EventLogEntryType.Information;
                    break;
                case (LogLevel.Warning):
                    tmp = EventLogEntryType.Warning;
                    break;
                case (LogLevel.Error):
                    tmp = EventLogEntryType.Error;
                    break;
            }

            return tmp;

        }

        private static string Level2String(LogLevel lvl)
        {
            var tmp = "";
            switch (lvl)
            {
                case (LogLevel.Warning):
                    tmp = "Warning, ";
                    break;
                case (LogLevel.Error):
                    tmp = "Error, ";
                    break;
                default:
                    break;
            }

            return tmp;
        }

        public static void Init()
        {
            try
            {
                if (!EventLog.SourceExists(LOG_SOURCE))
                {
                    EventLog.CreateEventSource(LOG_SOURCE, LOG_NAME);
                    EventLogInitialized = true;
                }
                else
                {
                    EventLogInitialized = true;
                }
            }
            catch (SecurityException e)
            {
                WriteLine(LogLevel.Warning, "Failed opening event log: {0}", e.Message);
            }
        }

        public static void WriteLine(LogLevel level, string str)
        {
            string str2;

            if (EventLogInitialized)
            {
                str2 = "Soft AP: " + str;
                EventLog.WriteEntry(LOG_SOURCE, str2, Level2EventLogType(level));
            }
            else
            {
                str2 = "Soft AP: " + Level2String(level) + str;
            }

            System.Console.WriteLine(str2);

        }

        public static void WriteLine(LogLevel level, string format, params object[] args)
        {
            WriteLine(level, string.Format(format, args));
        }
    }
}
